/*
 * Interprets a data-driven receipt layout: after Initialize, each element of layout.Elements is
 * printed in list order, and the paper is cut at the end. Every branch sets bold and size itself
 * before printing, so no element inherits style from the previous one. Elements of any other type
 * are skipped.
 */
using System.Linq;
using NorveRio.Pos.Model;
using NorveRio.Pos.Printing;

namespace NorveRio.Pos.Jobs
{
	// Renders a ReceiptLayoutV1 onto a ReceiptPrinter. The element set is
	// fixed and small, so this is a plain exhaustive if/switch dispatch
	// rather than a visitor or type-switch pattern.
	public static class ReceiptLayoutJob
	{
		public static void Print(ReceiptPrinter printer, ReceiptLayoutV1 layout)
		{
			printer.Initialize();

			foreach (ReceiptElement element in layout.Elements)
			{
				if (element is ReceiptText text)
				{
					ApplyStyle(printer, text.Style);

					// WrapAtPrinterWidth takes precedence over WrapWidth; with neither set, the
					// text prints unwrapped as a single line.
					if (text.WrapAtPrinterWidth || text.WrapWidth != null)
					{
						int width = text.WrapAtPrinterWidth
							? printer.ColumnWidth
							: text.WrapWidth!.Value;
						printer.PrintLongLine(text.Text, width);
					}
					else
					{
						printer.PrintLine(text.Text);
					}
				}
				else if (element is ReceiptColumns cols)
				{
					ApplyStyle(printer, cols.Style);
					// Prints First, then Gap up to RightWidth, then each cell padded with
					// TextLayout.LeftPad to its width, in cell order.
					printer.PrintLine(
						cols.First +
						printer.Gap(cols.First, cols.RightWidth) +
						string.Concat(cols.Cells.Select(
							cell => TextLayout.LeftPad(cell.Text, cell.Width))));
				}
				else if (element is ReceiptLabelValueGroup group)
				{
					// One shared alignment width (longest label's byte length + 3) for
					// all rows in the group, matching PrintJobs.LabelValueGroup.
					int maxLabelByteLength = group.Rows.Count == 0
						? 0
						: group.Rows.Max(row => TextLayout.ByteLength(row.Label));
					int width = maxLabelByteLength + 3;

					// An empty group prints nothing, and the Count check above keeps Max from
					// throwing when there are no rows.
					for (int i = 0; i < group.Rows.Count; i++)
					{
						// Only row 0 can be bold, and only when BoldFirst is set; every row is
						// forced to normal size.
						ApplyStyle(printer,
							new ReceiptStyle(group.BoldFirst && i == 0, ReceiptTextSize.Normal));
						ReceiptLabelValue row = group.Rows[i];
						string padding = new string(' ', width - TextLayout.ByteLength(row.Label));
						printer.PrintLine(row.Label + padding + row.Value);
					}
				}
				else if (element is ReceiptEdgePair pair)
				{
					ApplyStyle(printer, pair.Style);
					// A LeftWidth selects the CenterPad overload that takes an explicit width for
					// the left text.
					printer.PrintLine(
						pair.LeftWidth != null
							? TextLayout.CenterPad(
								pair.Left,
								pair.LeftWidth.Value,
								pair.Right,
								printer.ColumnWidth)
							: TextLayout.CenterPad(
								pair.Left,
								pair.Right,
								printer.ColumnWidth));
				}
				else if (element is ReceiptBlank blank)
				{
					ApplyStyle(printer, blank.Style);
					// A Count of zero or less prints no lines, but the style is still applied.
					for (int i = 0; i < blank.Count; i++)
					{
						printer.PrintEmptyLine();
					}
				}
				else if (element is ReceiptRule)
				{
					ApplyStyle(printer, new ReceiptStyle(false, ReceiptTextSize.Normal));
					printer.PrintHorizontalRuler();
				}
				else if (element is ReceiptBarcode barcode)
				{
					// Barcodes are always normal size.
					ApplyStyle(printer, new ReceiptStyle(false, ReceiptTextSize.Normal));
					printer.PrintBarcode(barcode.Prefix, barcode.Data, barcode.Suffix);
				}
			}

			printer.CutPaper();
		}

		/// <summary>
		/// Sets bold, then the size; a size outside the three cases leaves the printer's current
		/// size unchanged.
		/// </summary>
		private static void ApplyStyle(ReceiptPrinter printer, ReceiptStyle style)
		{
			printer.SetBold(style.Bold);
			switch (style.Size)
			{
				case ReceiptTextSize.Big:
					printer.SetBigTextSize();
					break;
				case ReceiptTextSize.Huge:
					printer.SetHugeTextSize();
					break;
				case ReceiptTextSize.Normal:
					printer.SetNormalTextSize();
					break;
			}
		}
	}
}
