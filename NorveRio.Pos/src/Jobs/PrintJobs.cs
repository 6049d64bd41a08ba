/*
 * Lays out sales receipts, gift cards, vouchers, exchange slips, click-and-collect labels and test
 * pages as sequences of ReceiptPrinter calls. Each print method starts with Initialize and ends
 * with CutPaper, and private helpers print one section each in between. Bold and text size are
 * printer state, so each section relies on the state the previous call left behind. Label/value
 * blocks go through LabelValueGroup, which collects rows first and then aligns every value after
 * the longest label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorveRio.Pos.Model;
using NorveRio.Pos.Printing;

namespace NorveRio.Pos.Jobs
{
	public static class PrintJobs
	{
		/// <summary>
		/// Prints the bold heading row: the first heading followed by p.Gap for width 28, then
		/// Antall, Pris and Beløp passed through TextLayout.LeftPad with widths 6, 10 and 13. Bold
		/// is turned off again afterwards so the rows below print normal.
		/// </summary>
		private static void PrintSalesLineHeader(ReceiptPrinter p)
		{
			p.SetBold(true);
			p.PrintLine(
				"Produkt" +
				p.Gap("Produkt", 28) +
				TextLayout.LeftPad("Antall", 6) +
				TextLayout.LeftPad("Pris", 10) +
				TextLayout.LeftPad("Beløp", 13)
			);
			p.SetBold(false);
		}

		/// <summary>
		/// Same heading row as PrintSalesLineHeader, for the prepayment table, with Betalt as the
		/// last column at width 12.
		/// </summary>
		private static void PrintPrePaymentSalesLineHeader(ReceiptPrinter p)
		{
			p.SetBold(true);
			p.PrintLine(
				"Produkt" +
				p.Gap("Produkt", 28) +
				TextLayout.LeftPad("Antall", 6) +
				TextLayout.LeftPad("Pris", 10) +
				TextLayout.LeftPad("Betalt", 12)
			);
			p.SetBold(false);
		}

		/// <summary>
		/// Prints at most one discount line. With both values it prints e.g. "Rabatt: 50,00 (10%)",
		/// with only one it prints just that value, and with both empty it prints nothing. Both
		/// strings must be non-null, since .Length is read.
		/// </summary>
		private static void PrintLineDiscount(ReceiptPrinter p, string amount, string percentage)
		{
			if (amount.Length > 0 && percentage.Length > 0)
			{
				p.PrintLine($"Rabatt: {amount} ({percentage})");
			}
			else if (amount.Length > 0)
			{
				p.PrintLine("Rabatt: " + amount);
			}
			else if (percentage.Length > 0)
			{
				p.PrintLine("Rabatt: " + percentage);
			}
		}

		/// <summary>
		/// Prints one order line: the product name wrapped at 28, then a SKU row with quantity,
		/// unit price and line total, then optional campaign, original-price, discount and note
		/// lines. A blank line at the end separates it from the next order line.
		/// </summary>
		private static void PrintSalesLine(ReceiptPrinter p, SalesOrderLineInfo line)
		{
			p.PrintLongLine(line.ProductName, 28);

			p.PrintLine(
				line.ProductSku +
				p.Gap(line.ProductSku, 28) +
				TextLayout.LeftPad(line.Quantity, 6) +
				TextLayout.LeftPad(line.Price, 10) +
				TextLayout.LeftPad(line.TotalPrice, 12)
			);

			if (line.CampaignCode.Length > 0)
			{
				p.PrintLine("Kampanje: " + line.CampaignCode);
			}

			// The original price is shown only when a discount percentage is also present, so an
			// undiscounted line never shows it.
			if (line.BasicGrossUnitSalesPrice.Length > 0 && line.Discount.Length > 0)
			{
				p.PrintLine("Opprinnelig pris: " + line.BasicGrossUnitSalesPrice);
			}

			PrintLineDiscount(p, line.DiscountAmount, line.Discount);

			if (line.LineNote.Length > 0)
			{
				// Notes wrap at 40 columns, wider than the 28-column name field.
				p.PrintLongLine(line.LineNote, 40);
			}

			p.PrintEmptyLine();
		}

		/// <summary>
		/// Prepayment counterpart of PrintSalesLine: the last column holds the prepaid amount, and
		/// the outstanding amount follows under the label text taken from the sales order. It
		/// prints no trailing blank line, because PrintPrePaymentSection prints one before each
		/// line instead.
		/// </summary>
		private static void PrintPrePaymentLine(ReceiptPrinter p, PrePaymentLine line, SalesOrderInfo sales)
		{
			p.PrintLongLine(line.ProductName, 28);

			p.PrintLine(
				line.SkuNumber +
				p.Gap(line.SkuNumber, 28) +
				TextLayout.LeftPad(line.Quantity, 6) +
				TextLayout.LeftPad(line.Price, 10) +
				TextLayout.LeftPad(line.PrePaymentAmount, 12)
			);

			if (line.BasicGrossUnitSalesPrice.Length > 0 && line.Discount.Length > 0)
			{
				p.PrintLine("Opprinnelig pris: " + line.BasicGrossUnitSalesPrice);
			}

			PrintLineDiscount(p, line.DiscountAmount, line.Discount);

			p.Print(sales.OutstandingAmountToPayLabel + ": ");
			p.PrintLine(line.OutstandingAmountToPay);

			if (line.LineNote.Length > 0)
			{
				p.PrintLongLine(line.LineNote, 40);
			}
		}

		/// <summary>
		/// Prints the store block at the top of the receipt: a bold store name, then registration
		/// number, address, phone and email, each value after its label text from sales.
		/// </summary>
		private static void PrintMainHeader(ReceiptPrinter p, SalesOrderInfo sales)
		{
			p.SetNormalTextSize();
			p.SetBold(true);
			p.PrintLine(sales.StoreName);
			p.SetBold(false);
			p.PrintLine(sales.BusinessRegNumber);
			p.PrintLine(sales.StoreVisitStreetAddress);
			p.PrintLine(sales.StoreVisitPostalCode + ", " + sales.StoreVisitCity);
			p.Print(sales.PhoneLabel + ": ");
			p.PrintLine(sales.StorePhone);
			p.Print(sales.EmailLabel + ": ");
			p.PrintLine(sales.StoreEmail);
			p.PrintEmptyLine();
		}

		// The label/value group (LabelValueGroup) is a nested private class
		// defined at the bottom of this file.
		private static void PrintReceiptHeader(ReceiptPrinter p, SalesOrderInfo sales)
		{
			// Rows are collected before the title is printed so LabelValueGroup can align all
			// values to the longest label.
			var headerGroup = new LabelValueGroup();

			// The invoice row is added only for invoiced orders, and it then becomes the first
			// row.
			if (sales.InvoiceNumber.Length > 0)
			{
				headerGroup.Add(sales.InvoiceNumberLabel, sales.InvoiceNumber);
			}

			headerGroup.Add(sales.SalesOrderNumberLabel, sales.SalesOrderNumber);
			headerGroup.Add(sales.OrderDateLabel, sales.OrderDate);
			headerGroup.Add(sales.SalesPersonLabel, sales.SalesPerson);
			headerGroup.Add(sales.CustomerNumberLabel, sales.CustomerNumber);

			p.SetBold(true);
			p.SetBigTextSize();
			p.PrintLine(sales.ReceiptTitle);
			p.PrintEmptyLine();
			p.SetNormalTextSize();

			// Bold is still on from the title. With an invoice number, the first row (the invoice
			// number) stays bold and the rest print normal; without one, the first row already
			// turns bold off.
			headerGroup.Print(p, boldFirstN: sales.InvoiceNumber.Length > 0 ? 1 : 0);

			if (sales.Note.Length > 0)
			{
				p.SetBold(true);
				p.PrintEmptyLine();
				p.PrintLine(sales.NoteLabel);
				p.SetBold(false);
				// The order note wraps at the full printer width.
				p.PrintLongLine(sales.Note, p.ColumnWidth);
			}

			p.PrintEmptyLine();
		}

		/// <summary>
		/// Each gift card is printed as a sales-line row with a fixed quantity of 1.00 and the card
		/// amount as both unit price and line total.
		/// </summary>
		private static void PrintGiftCardSection(ReceiptPrinter p, SalesOrderInfo sales)
		{
			foreach (var gc in sales.GiftCardLines)
			{
				p.PrintLine(
					"Gavekort" +
					p.Gap("Gavekort", 28) +
					TextLayout.LeftPad("1.00", 6) +
					TextLayout.LeftPad(gc.Amount, 10) +
					TextLayout.LeftPad(gc.Amount, 12)
				);
			}
		}

		/// <summary>
		/// Skipped entirely when there are no prepayment lines. Otherwise it prints a titled table
		/// of prepayment lines followed by the bold total outstanding amount.
		/// </summary>
		private static void PrintPrePaymentSection(ReceiptPrinter p, SalesOrderInfo sales)
		{
			if (sales.PrePaymentLines.Count == 0)
				return;

			p.PrintHorizontalRuler();
			p.SetBigTextSize();
			p.PrintLine("Forskuddsbetaling");
			p.PrintEmptyLine();
			p.SetNormalTextSize();
			PrintPrePaymentSalesLineHeader(p);

			foreach (var pp in sales.PrePaymentLines)
			{
				p.PrintEmptyLine();
				PrintPrePaymentLine(p, pp, sales);
			}

			p.PrintEmptyLine();
			p.SetBold(true);
			p.Print(sales.TotalAmountOutstandingToPayLabel + ": ");
			p.PrintLine(sales.TotalAmountOutstandingToPay);
			p.SetBold(false);
		}

		/// <summary>
		/// Leaves blank space and two underscore lines, for the customer's signature and phone
		/// number.
		/// </summary>
		private static void PrintSignatureSection(ReceiptPrinter p)
		{
			p.PrintEmptyLine();
			p.PrintEmptyLine();
			p.PrintLine("____________________________________________");
			p.PrintLine("Kundesignatur");
			p.PrintEmptyLine();
			p.PrintEmptyLine();
			p.PrintLine("____________________________________________");
			p.PrintLine("Telefonnummer");
			p.PrintEmptyLine();
			p.PrintEmptyLine();
		}

		/// <summary>
		/// The heading and the closing ruler print only when at least one order discount or coupon
		/// exists, so an order without discounts adds nothing here.
		/// </summary>
		private static void PrintDiscountSection(ReceiptPrinter p,
			string orderDiscountPercentage, string orderDiscountAmount,
			List<DiscountCoupon> coupons)
		{
			bool hasContent =
				orderDiscountPercentage.Length > 0 ||
				orderDiscountAmount.Length > 0 ||
				coupons.Count > 0;

			if (hasContent)
			{
				p.SetBold(true);
				p.PrintLine("Rabatter/Kuponger");
				p.SetBold(false);
			}

			if (orderDiscountPercentage.Length > 0)
			{
				p.PrintLine("Ordrerabatt: " + orderDiscountPercentage);
			}

			if (orderDiscountAmount.Length > 0)
			{
				p.PrintLine("Ordrerabatt beløp: " + orderDiscountAmount);
			}

			foreach (var coupon in coupons)
			{
				// Each coupon prints as its title and amount on one line.
				p.PrintLine(coupon.Title + " " + coupon.Amount);
			}

			if (hasContent)
			{
				p.PrintHorizontalRuler();
			}
		}

		/// <summary>
		/// Maps the three known payment type codes to Norwegian display names; any other value,
		/// null included, is returned unchanged.
		/// </summary>
		public static string GetPaymentType(string paymentType)
		{
			switch (paymentType)
			{
				case "CASH": return "Kontant";
				case "GIFT_CARD": return "Gavekort";
				case "BACKUP": return "Reserveløsning";
				default: return paymentType;
			}
		}

		// True if the string contains any char in the range 1..9.
		private static bool HasNonZeroDigit(string amount)
		{
			// Works on the formatted text, not a parsed number: "0,00" and "" give false, while
			// "150,00" gives true.
			foreach (char ch in amount)
			{
				if (ch >= '1' && ch <= '9')
					return true;
			}
			return false;
		}

		/// <summary>
		/// Prints a full sales receipt in this order: store header, receipt header, discounts, the
		/// invoiced line table with VAT, prepayments, previously prepaid amount, rounding, the big
		/// amount to pay, payments, info text and barcode. The optional signature block and drawer
		/// opening come last, before the paper is cut.
		/// </summary>
		public static void PrintReceipt(ReceiptPrinter p, SalesOrderInfo sales,
			bool withSignature, bool openDrawer)
		{
			// Local helper that captures p. Card-terminal payments print the issuer on its own
			// line, then the masked card number with the amount; other payments print the
			// translated payment type with the amount.
			void PrintPayment(Payment payment)
			{
				if (payment.BankTerminalIssuer.Length > 0)
				{
					p.PrintLine(payment.BankTerminalIssuer);
					p.PrintLine(TextLayout.CenterPad(
						payment.BankTerminalMaskedPan, payment.Amount, p.ColumnWidth));
				}
				else
				{
					p.PrintLine(TextLayout.CenterPad(
						GetPaymentType(payment.PaymentType), payment.Amount, p.ColumnWidth));
				}
				p.PrintEmptyLine();
			}

			p.Initialize();

			PrintMainHeader(p, sales);
			PrintReceiptHeader(p, sales);
			PrintDiscountSection(p, sales.OrderDiscountPercentage,
				sales.OrderDiscountAmount, sales.DiscountCoupons);

			p.PrintEmptyLine();

			// The line table, gift cards and VAT summary print only for invoiced orders. Otherwise
			// the receipt goes straight to prepayments and totals.
			if (sales.InvoiceNumber.Length > 0)
			{
				PrintSalesLineHeader(p);
				p.PrintHorizontalRuler();
				foreach (var line in sales.SalesOrderLines)
				{
					PrintSalesLine(p, line);
				}

				PrintGiftCardSection(p, sales);

				p.PrintHorizontalRuler();
				// The fixed widths (26, 11, 16, 10, 14) passed to CenterPad are each label's character
				// count.
				p.PrintLine(TextLayout.CenterPad(
					"Nettobeløp (MVA grunnlag):", 26, sales.TotalNetAmount, p.ColumnWidth));
				// Prints one row per VAT entry, e.g. "MVA:25% av 400,00" on the left and the VAT
				// amount on the right, using the CenterPad overload that takes no label width.
				foreach (var vat in sales.InvoiceVatLines)
				{
					p.PrintLine(TextLayout.CenterPad(
						"MVA:" + vat.VatRate + "% av " + vat.NetAmount,
						vat.Amount,
						p.ColumnWidth));
				}
				p.SetBold(true);
				p.PrintLine(TextLayout.CenterPad(
					"Totalbeløp:", 11, sales.InvoiceTotalGrossAmount, p.ColumnWidth));
				p.SetBold(false);
			}

			PrintPrePaymentSection(p, sales);

			p.PrintHorizontalRuler();

			// The previously prepaid amount is printed with a leading minus, and only when it
			// contains a nonzero digit.
			if (HasNonZeroDigit(sales.PreviouslyPrePaymentAmount))
			{
				p.PrintLine(TextLayout.CenterPad(
					"Forskuddsbetalt:", 16, "-" + sales.PreviouslyPrePaymentAmount, p.ColumnWidth));
				p.PrintHorizontalRuler();
				p.PrintEmptyLine();
			}

			p.PrintLine(TextLayout.CenterPad(
				"Avrunding:", 10, sales.TotalRoundingAmount, p.ColumnWidth));

			p.PrintEmptyLine();
			p.SetBold(true);
			p.SetBigTextSize();
			p.PrintLine(TextLayout.CenterPad(
				"Å Betale (NOK)", 14, sales.TotalAmount, p.ColumnWidth));
			p.SetNormalTextSize();

			p.PrintHorizontalRuler();
			p.PrintEmptyLine();

			// The whole payment block is skipped when there are no payments.
			if (sales.Payments.Count > 0)
			{
				p.SetBold(true);
				p.PrintLine("Betalingsmåte");
				p.SetBold(false);
				p.SetBold(false);

				// Two passes list payments without a bank terminal issuer first and card-terminal
				// payments after them, each group in its original order.
				foreach (var payment in sales.Payments)
				{
					if (payment.BankTerminalIssuer.Length == 0)
						PrintPayment(payment);
				}

				foreach (var payment in sales.Payments)
				{
					if (payment.BankTerminalIssuer.Length > 0)
						PrintPayment(payment);
				}
				// The bold set here is cleared before the info text, and that SetBold(false) also
				// runs when there are no payments.
				p.SetBold(true);
				p.PrintHorizontalRuler();
			}

			p.SetBold(false);
			p.PrintLongLine(sales.InfoText, p.ColumnWidth);
			p.PrintEmptyLine();
			p.PrintEmptyLine();
			// The barcode carries the sales order number with prefix SO and an empty suffix.
			p.PrintBarcode("SO", sales.SalesOrderNumber, "");
			p.PrintEmptyLine();
			p.PrintEmptyLine();

			if (withSignature)
			{
				PrintSignatureSection(p);
			}

			if (openDrawer)
			{
				p.OpenCashDrawer();
			}

			// Cutting is the last command, after the optional signature block and drawer opening.
			p.CutPaper();
		}

		/// <summary>
		/// Prints a gift card slip: a huge bold title, the label/value block with the card-number
		/// row bold, the info text between rulers, and a GC barcode of the card number.
		/// </summary>
		public static void PrintGiftCard(ReceiptPrinter p, GiftCardData data)
		{
			var group = new LabelValueGroup();
			group.Add("Gavekort nr.", data.Number);
			group.Add("Utstedt", data.IssuedDate);
			group.Add("Gyldig til", data.ExpiryDate);
			group.Add("Utstedt av", data.IssuedBy);
			group.Add("Verdi", data.Amount);

			p.Initialize();

			p.SetNormalTextSize();
			p.SetBold(true);
			p.PrintEmptyLine();
			p.SetHugeTextSize();
			p.PrintLine("Gavekort");
			p.SetNormalTextSize();
			p.PrintEmptyLine();
			group.Print(p, boldFirstN: 1);

			p.PrintHorizontalRuler();
			p.PrintLongLine(data.InfoText, p.ColumnWidth);
			p.PrintHorizontalRuler();

			p.PrintEmptyLine();
			p.PrintEmptyLine();
			p.PrintBarcode("GC", data.Number, "");
			p.PrintEmptyLine();
			p.PrintEmptyLine();

			p.CutPaper();
		}

		/// <summary>
		/// Same layout as PrintGiftCard, with the title Tilgodelapp and barcode prefix CV.
		/// </summary>
		public static void PrintVoucher(ReceiptPrinter p, VoucherData data)
		{
			var group = new LabelValueGroup();
			group.Add("Tilgodelapp nr.", data.Number);
			group.Add("Utstedt", data.IssuedDate);
			group.Add("Gyldig til", data.ExpiryDate);
			group.Add("Utstedt av", data.IssuedBy);
			group.Add("Verdi", data.Amount);

			p.Initialize();

			p.SetNormalTextSize();
			p.SetBold(true);
			p.PrintEmptyLine();
			p.SetHugeTextSize();
			p.PrintLine("Tilgodelapp");
			p.SetNormalTextSize();
			p.PrintEmptyLine();
			group.Print(p, boldFirstN: 1);

			p.PrintHorizontalRuler();
			p.PrintLongLine(data.InfoText, p.ColumnWidth);
			p.PrintHorizontalRuler();

			p.PrintEmptyLine();
			p.PrintEmptyLine();
			p.PrintBarcode("CV", data.Number, "");
			p.PrintEmptyLine();
			p.PrintEmptyLine();

			p.CutPaper();
		}

		/// <summary>
		/// Prints an exchange slip. Its label/value block has no bold row, because row 0 turns off
		/// the bold left on from the title. The barcode carries the sales order number with the
		/// order line position as its suffix.
		/// </summary>
		public static void PrintRightToExchange(ReceiptPrinter p, RightToExchangeData data)
		{
			var group = new LabelValueGroup();
			group.Add("Butikk", data.StoreNameAndNumber);
			group.Add("Utstedt", data.IssuedDate);
			group.Add("Salgsordrenr.", data.SalesOrderNumber);
			group.Add("Sku Nr.", data.SkuNumber);
			group.Add("Produktnavn", data.ProductName);
			group.Add("Gyldig til", data.ExpiryDate);

			p.Initialize();

			p.SetNormalTextSize();
			p.SetBold(true);
			p.PrintEmptyLine();
			p.SetHugeTextSize();
			p.PrintLine("Byttelapp");
			p.SetNormalTextSize();
			p.PrintEmptyLine();
			group.Print(p);

			p.PrintHorizontalRuler();
			p.PrintLongLine(data.InfoText, p.ColumnWidth);

			p.PrintEmptyLine();
			p.PrintEmptyLine();
			p.PrintBarcode("SO", data.SalesOrderNumber, data.SalesOrderLinePosition);
			p.PrintEmptyLine();
			p.PrintEmptyLine();

			p.CutPaper();
		}

		/// <summary>
		/// Prints a click-and-collect label: a huge bold title, the reservation name and phone in
		/// big text, then at normal size the date and each item's SKU and product name.
		/// </summary>
		public static void PrintClickAndCollectLabel(ReceiptPrinter p, ClickAndCollectData data)
		{
			p.Initialize();

			p.PrintEmptyLine();
			p.SetBold(true);
			p.SetHugeTextSize();
			p.PrintLine("CLICK & COLLECT");
			p.PrintEmptyLine();

			p.SetBigTextSize();
			p.PrintLine(data.ReservationName);
			p.PrintLine(data.ReservationPhone);
			p.PrintEmptyLine();

			p.SetNormalTextSize();
			p.SetBold(false);
			p.PrintLine("Date: " + data.Date);
			p.PrintEmptyLine();

			foreach (var line in data.Lines)
			{
				p.PrintLine(line.SkuNumber);
				p.PrintLine(line.ProductName);
				p.PrintEmptyLine();
			}

			p.PrintEmptyLine();
			p.CutPaper();
		}

		/// <summary>
		/// Prints only the given text in huge bold after a blank line, then cuts.
		/// </summary>
		public static void PrintTestPage(ReceiptPrinter p, string text)
		{
			p.Initialize();
			p.PrintEmptyLine();
			p.SetBold(true);
			p.SetHugeTextSize();
			p.PrintLine(text);
			p.PrintEmptyLine();
			p.CutPaper();
		}

		// Collects label/value rows and prints them as aligned "label   value"
		// lines.
		private sealed class LabelValueGroup
		{
			/// <summary>
			/// Rows are kept in insertion order, which is also the print order.
			/// </summary>
			private readonly List<(string Label, string Value)> _entries = new List<(string, string)>();

			public void Add(string label, string value)
			{
				_entries.Add((label, value));
			}

			/// <summary>
			/// Values start at one shared column: the longest label's TextLayout.ByteLength plus 3.
			/// For example, labels of length 12 and 7 put values at column 15, so the 7-long label
			/// gets 8 spaces.
			/// </summary>
			public void Print(ReceiptPrinter printer, int boldFirstN = 0)
			{
				int maxLabelLength = 0;
				foreach (var (label, _) in _entries)
				{
					maxLabelLength = Math.Max(maxLabelLength, TextLayout.ByteLength(label));
				}

				int columnPosition = maxLabelLength + 3;

				for (int i = 0; i < _entries.Count; i++)
				{
					// Rows before index boldFirstN print bold, and bold is switched off at index
					// boldFirstN. If boldFirstN is at least the row count, bold stays on after the
					// group.
					if (i < boldFirstN)
					{
						printer.SetBold(true);
					}
					else if (i == boldFirstN)
					{
						printer.SetBold(false);
					}

					var (label, value) = _entries[i];
					// Never negative, since columnPosition is at least each label's length plus 3.
					string space = new string(' ', columnPosition - TextLayout.ByteLength(label));
					printer.PrintLine(label + space + value);
				}
			}
		}
	}
}
