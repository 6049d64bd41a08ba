namespace NorveRio.Pos.Printing
{
	/// <summary>Every receipt printer type the page names is driven as an 80 mm ESC/POS printer.</summary>
	public static class PrinterFactory
	{
		public static ReceiptPrinter Create(string printerType, IByteSink sink) => new ReceiptPrinter(sink);
	}
}
