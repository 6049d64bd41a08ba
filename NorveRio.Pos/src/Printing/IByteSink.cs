using System;

namespace NorveRio.Pos.Printing
{
	/// <summary>
	/// Partial writes are not allowed. Callers treat a normal return as meaning every byte was
	/// written.
	/// </summary>
	public interface IByteSink
	{
		/// <summary>Write the bytes. Must write them ALL before returning.
		/// Throws on failure.</summary>
		void Write(ReadOnlySpan<byte> bytes);
	}
}
