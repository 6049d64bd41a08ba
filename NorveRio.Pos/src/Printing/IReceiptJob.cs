/*
 * A print job whose bytes go to Sink; Complete finalises it, and it is disposable.
 */
using System;

namespace NorveRio.Pos.Printing
{
	public interface IReceiptJob : IDisposable
	{
		IByteSink Sink { get; }

		/// <summary>Finalise the job.</summary>
		void Complete();
	}
}
