/*
 * Plain data holders for receipt content, with no behaviour of their own. Labels and values are
 * kept apart, and amounts, dates and numbers are already-formatted strings, so nothing here
 * parses, computes or validates them. Every string property starts as an empty string, and every
 * collection is a get-only list created with its object, so callers fill the lists in place rather
 * than replacing them.
 */
namespace NorveRio.Pos.Model;

/// <summary>
/// Everything one sales order receipt carries: a caption for each field, store and order details,
/// totals, and the order line, payment, prepayment, VAT, gift card and coupon lists.
/// </summary>
public sealed class SalesOrderInfo
{
    /// <summary>
    /// Caption strings supplied by the caller; each is paired with a value property of similar name
    /// further down.
    /// </summary>
    public string ReceiptTitle { get; set; } = "";
    public string CustomerNumberLabel { get; set; } = "";
    public string SalesPersonLabel { get; set; } = "";
    public string InvoiceNumberLabel { get; set; } = "";
    public string OrderDateLabel { get; set; } = "";
    public string SalesOrderNumberLabel { get; set; } = "";
    public string PhoneLabel { get; set; } = "";
    public string EmailLabel { get; set; } = "";
    public string NoteLabel { get; set; } = "";
    public string OutstandingAmountToPayLabel { get; set; } = "";
    public string TotalAmountOutstandingToPayLabel { get; set; } = "";

    public string StoreName { get; set; } = "";
    public string StoreVisitStreetAddress { get; set; } = "";
    public string StoreVisitCity { get; set; } = "";
    public string StoreVisitPostalCode { get; set; } = "";
    public string StorePhone { get; set; } = "";
    public string StoreEmail { get; set; } = "";
    public string SalesOrderNumber { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// The only non-string scalar here: a flag the caller sets, not something derived from the
    /// amounts.
    /// </summary>
    public bool IsReturnReceipt { get; set; }
    public string InfoText { get; set; } = "";
    /// <summary>
    /// Amounts hold text exactly as the caller formatted it; sign and currency, including on return
    /// receipts, are whatever that text contains.
    /// </summary>
    public string InvoiceTotalGrossAmount { get; set; } = "";
    public string TotalAmount { get; set; } = "";
    public string TotalVatAmount { get; set; } = "";
    public string TotalNetAmount { get; set; } = "";
    public string TotalRoundingAmount { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public string SalesPerson { get; set; } = "";
    public string CustomerNumber { get; set; } = "";
    public string OrderDate { get; set; } = "";
    public string BusinessRegNumber { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string PreviouslyPrePaymentAmount { get; set; } = "";
    public string TotalAmountPrePaid { get; set; } = "";
    public string TotalAmountOutstandingToPay { get; set; } = "";
    public string OrderDiscountPercentage { get; set; } = "";
    public string OrderDiscountAmount { get; set; } = "";
    public string TotalDiscountAmount { get; set; } = "";
    public string TotalDiscountPercentage { get; set; } = "";

    /// <summary>
    /// Get-only and never null, but the lists themselves are mutable and shared with anyone holding
    /// a reference to them.
    /// </summary>
    public List<SalesOrderLineInfo> SalesOrderLines { get; } = new();
    public List<GiftCardLine> GiftCardLines { get; } = new();
    public List<Payment> Payments { get; } = new();
    public List<PrePaymentLine> PrePaymentLines { get; } = new();
    public List<InvoiceVatLine> InvoiceVatLines { get; } = new();
    public List<DiscountCoupon> DiscountCoupons { get; } = new();
}

/// <summary>
/// Same fields as VoucherData but a separate type, so one cannot be passed where the other is
/// expected.
/// </summary>
public sealed class GiftCardData
{
    public string Number { get; set; } = "";
    public string ExpiryDate { get; set; } = "";
    public string IssuedDate { get; set; } = "";
    public string IssuedBy { get; set; } = "";
    public string Amount { get; set; } = "";
    public string InfoText { get; set; } = "";
}

public sealed class VoucherData
{
    public string Number { get; set; } = "";
    public string ExpiryDate { get; set; } = "";
    public string IssuedDate { get; set; } = "";
    public string IssuedBy { get; set; } = "";
    public string Amount { get; set; } = "";
    public string InfoText { get; set; } = "";
}

/// <summary>
/// Refers to one order line by order number plus line position, alongside its SKU and product name.
/// </summary>
public sealed class RightToExchangeData
{
    public string StoreNameAndNumber { get; set; } = "";
    public string IssuedDate { get; set; } = "";
    public string SalesOrderNumber { get; set; } = "";
    public string SalesOrderLinePosition { get; set; } = "";
    public string SkuNumber { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string InfoText { get; set; } = "";
    public string ExpiryDate { get; set; } = "";
}

/// <summary>
/// Reservation header with its reserved items; Lines starts empty and is filled in place.
/// </summary>
public sealed class ClickAndCollectData
{
    public string ReservationName { get; set; } = "";
    public string ReservationPhone { get; set; } = "";
    public string Date { get; set; } = "";
    public List<ClickAndCollectLine> Lines { get; } = new();
}

/// <summary>
/// Carries only a SKU and a product name per item; no quantity or price is held.
/// </summary>
public sealed class ClickAndCollectLine
{
    public string SkuNumber { get; set; } = "";
    public string ProductName { get; set; } = "";
}
