using System;
using System.Text;

namespace NorveRio.Pos.Printing
{
	/// <summary>Column padding for receipt lines. Widths count UTF-8 bytes.</summary>
	public static class TextLayout
	{
		public static int ByteLength(string text) => Encoding.UTF8.GetByteCount(text);

		private static string Spaces(int count) => new string(' ', Math.Max(0, count));

		public static string LeftPad(string text, int width) => Spaces(width - ByteLength(text)) + text;

		/// <summary>Left text at the start, right text ending at <paramref name="width"/>; at least one space between.</summary>
		public static string CenterPad(string left, string right, int width) =>
			CenterPad(left, ByteLength(left), right, width);

		/// <summary>As the other overload, with the left part counted as <paramref name="leftWidth"/> columns.</summary>
		public static string CenterPad(string left, int leftWidth, string right, int width) =>
			left + Spaces(Math.Max(1, width - leftWidth - ByteLength(right))) + right;
	}
}
