/*
 * Keeps every written byte in memory in order; ToArray returns all writes so far as one new array.
 */
using System;
using System.IO;

namespace NorveRio.Pos.Printing
{
	/// <summary>Collects the bytes in memory.</summary>
	public sealed class BufferByteSink : IByteSink
	{
		private readonly MemoryStream _buffer = new MemoryStream();

		public void Write(ReadOnlySpan<byte> bytes) => _buffer.Write(bytes.ToArray(), 0, bytes.Length);

		public byte[] ToArray() => _buffer.ToArray();
	}
}
