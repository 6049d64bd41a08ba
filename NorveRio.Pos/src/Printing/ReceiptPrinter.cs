using System;
using System.Text;

namespace NorveRio.Pos.Printing
{
	/// <summary>
	/// Writes ESC/POS commands for an 80 mm receipt printer to an <see cref="IByteSink"/>. Text is
	/// sent in code page 1252 (Windows Latin-1), which holds the Norwegian letters.
	/// </summary>
	public class ReceiptPrinter
	{
		private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;
		private static readonly Encoding TextEncoding = Encoding.GetEncoding(1252);

		private readonly IByteSink _sink;

		public ReceiptPrinter(IByteSink sink)
		{
			_sink = sink;
		}

		public int ColumnWidth => 48;
		public int MaxImageWidthDots => 576;

		private void Write(params byte[] bytes) => _sink.Write(bytes);

		/// <summary>Resets the printer (ESC @) and selects code page WPC1252 (ESC t 16).</summary>
		public void Initialize()
		{
			Write(Esc, (byte)'@', Esc, (byte)'t', 16);
		}

		public void Print(string text) => Write(TextEncoding.GetBytes(text));

		public void PrintLine(string text)
		{
			Print(text);
			PrintEmptyLine();
		}

		public void PrintEmptyLine() => Write(Lf);

		/// <summary>Word-wraps the text into lines of at most <paramref name="width"/> bytes; a word
		/// longer than a line is broken.</summary>
		public void PrintLongLine(string text, int width)
		{
			var line = new StringBuilder();
			foreach (var word in text.Split(' '))
			{
				var rest = word;
				if (line.Length > 0 && TextLayout.ByteLength(line + " " + rest) > width)
				{
					PrintLine(line.ToString());
					line.Clear();
				}
				while (TextLayout.ByteLength(rest) > width)
				{
					int take = rest.Length;
					while (take > 1 && TextLayout.ByteLength(rest.Substring(0, take)) > width) take--;
					PrintLine(rest.Substring(0, take));
					rest = rest.Substring(take);
				}
				if (line.Length > 0) line.Append(' ');
				line.Append(rest);
			}
			if (line.Length > 0) PrintLine(line.ToString());
		}

		/// <summary>The spaces after <paramref name="text"/> that make a right-hand block of
		/// <paramref name="rightWidth"/> columns end at the last column; at least one.</summary>
		public string Gap(string text, int rightWidth) =>
			new string(' ', Math.Max(1, ColumnWidth - rightWidth - TextLayout.ByteLength(text)));

		public void SetBold(bool bold) => Write(Esc, (byte)'E', (byte)(bold ? 1 : 0));

		public void SetInverse(bool inverse) => Write(Gs, (byte)'B', (byte)(inverse ? 1 : 0));

		public void SetNormalTextSize() => Write(Gs, (byte)'!', 0x00);

		/// <summary>Double height, normal width, so a <see cref="ColumnWidth"/> line still fits.</summary>
		public void SetBigTextSize() => Write(Gs, (byte)'!', 0x01);

		/// <summary>Double width and height: 24 columns.</summary>
		public void SetHugeTextSize() => Write(Gs, (byte)'!', 0x11);

		public void SetCenterAlignment() => Write(Esc, (byte)'a', 1);

		public void SetLeftAlignment() => Write(Esc, (byte)'a', 0);

		public void PrintHorizontalRuler() => PrintLine(new string('-', ColumnWidth));

		/// <summary>CODE128 (code set B) of prefix, data and suffix, with the text printed below.</summary>
		public void PrintBarcode(string prefix, string data, string suffix)
		{
			var content = Encoding.ASCII.GetBytes("{B" + prefix + data + suffix);
			BarcodeSetup();
			Write(Gs, (byte)'k', 73, (byte)content.Length);
			Write(content);
		}

		/// <summary>Interleaved 2 of 5 of an even number of digits.</summary>
		public void PrintItfBarcode(string data)
		{
			var content = Encoding.ASCII.GetBytes(data);
			BarcodeSetup();
			Write(Gs, (byte)'k', 70, (byte)content.Length);
			Write(content);
		}

		private void BarcodeSetup()
		{
			// Height 80 dots, module width 2, human-readable text below the bars.
			Write(Gs, (byte)'h', 80, Gs, (byte)'w', 2, Gs, (byte)'H', 2);
		}

		/// <summary>A model 2 QR code of the UTF-8 bytes of the data, module size 6, error level M.</summary>
		public void PrintQrCode(string data)
		{
			var content = Encoding.UTF8.GetBytes(data);
			int stored = content.Length + 3;
			Write(Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
			Write(Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, 6);
			Write(Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49);
			Write(Gs, (byte)'(', (byte)'k', (byte)(stored & 0xFF), (byte)(stored >> 8), 49, 80, 48);
			Write(content);
			Write(Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
		}

		/// <summary>GS v 0: a 1-bit raster image, rows padded to whole bytes.</summary>
		public void PrintRasterImage(int widthDots, int heightDots, byte[] bits)
		{
			int widthBytes = (widthDots + 7) / 8;
			Write(Gs, (byte)'v', (byte)'0', 0,
				(byte)(widthBytes & 0xFF), (byte)(widthBytes >> 8),
				(byte)(heightDots & 0xFF), (byte)(heightDots >> 8));
			Write(bits);
		}

		/// <summary>Feeds past the cutter and cuts (GS V 66 0).</summary>
		public void CutPaper() => Write(Gs, (byte)'V', 66, 0);

		/// <summary>Pulses drawer pin 2 (ESC p 0).</summary>
		public void OpenCashDrawer() => Write(Esc, (byte)'p', 0, 25, 250);
	}
}
