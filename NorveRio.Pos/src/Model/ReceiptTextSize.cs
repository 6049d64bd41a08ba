/*
 * Three text sizes, which ReceiptLayoutJob.ApplyStyle maps to printer size calls.
 */
namespace NorveRio.Pos.Model
{
	public enum ReceiptTextSize { Normal, Big, Huge }
}
