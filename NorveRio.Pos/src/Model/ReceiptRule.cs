/*
 * A receipt rule element with no data, which the mapper builds from its type alone.
 */
namespace NorveRio.Pos.Model;

public sealed record ReceiptRule : ReceiptElement;
