using System;

namespace NorveRio.Pos.Printing
{
	/// <summary>The printer could not be opened.</summary>
	public sealed class PrinterNotAvailableException(string message, Exception? innerException = null)
		: Exception(message, innerException);

	/// <summary>The printer was opened but the job failed on its way to it.</summary>
	public sealed class PrinterSpoolerException(string message, Exception? innerException = null)
		: Exception(message, innerException);
}
