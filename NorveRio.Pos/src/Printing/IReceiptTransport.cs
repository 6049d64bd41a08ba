using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorveRio.Pos.Printing
{
	/// <summary>
	/// Abstracts how receipt bytes reach a printer. Printers are chosen by name for receipts and by
	/// address for price tags.
	/// </summary>
	public interface IReceiptTransport
	{
		/// <summary>
		/// The returned job owns its sink and must be disposed. Complete finalises the output.
		/// </summary>
		IReceiptJob Begin(string printerName);
		IReadOnlyList<string> ListPrinterNames();

		/// <summary>Sends a raw price-tag print job to the printer at the
		/// given address.</summary>
		Task SendPriceTagAsync(string address, string zpl, CancellationToken cancellationToken = default);
	}
}
