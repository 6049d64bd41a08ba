namespace NorveRio.Pos.Model;

/// <summary>
/// Assigns default Norwegian receipt labels to a <see cref="SalesOrderInfo"/>.
/// </summary>
public static class ReceiptLabels
{
    /// <summary>
    /// Applies the hardcoded Norwegian defaults. The receipt title depends on whether
    /// the receipt is a return and whether it is a copy.
    /// </summary>
    public static void Apply(SalesOrderInfo info, bool isCopy)
    {
        // Only the title gets the copy marker; a reprinted return reads "Returkvittering (Kopi)".
        var copySuffix = isCopy ? " (Kopi)" : "";

        // IsReturnReceipt must already be set, or a return receipt is titled as a sale.
        info.ReceiptTitle = (info.IsReturnReceipt ? "Returkvittering" : "Kvittering") + copySuffix;
        // The labels are fixed Norwegian strings and replace whatever values were there before.
        info.CustomerNumberLabel = "KundeNr.";
        info.SalesPersonLabel = "Selger";
        info.InvoiceNumberLabel = "Faktura nr.";
        info.OrderDateLabel = "Ordredato";
        info.SalesOrderNumberLabel = "Salgsordre nr.";
        info.PhoneLabel = "Telefon";
        info.EmailLabel = "E-post";
        info.NoteLabel = "Notat";
        info.OutstandingAmountToPayLabel = "Gjenstående å betale";
        info.TotalAmountOutstandingToPayLabel = "Totalt gjenstående å betale";
    }
}
