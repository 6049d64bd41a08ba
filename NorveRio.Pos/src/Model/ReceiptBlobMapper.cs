/*
 * Turns a POS request JSON document into the receipt model objects. Each public Read method finds
 * the "blobData" object on the request and copies named properties into a new model instance.
 * Every read goes through the private helpers, which do not throw on a missing key or a wrong
 * kind: a missing object becomes a default element, a missing array becomes an empty sequence, and
 * a missing or non-string value becomes an empty string. All values stay text, including amounts
 * and dates. ReadSalesOrderInfo is the only reader that finishes its result, by passing it to
 * ReceiptLabels.Apply for the title and label texts.
 */
using System.Text.Json;

namespace NorveRio.Pos.Model;

/// <summary>
/// Converts a raw request JSON element into the strongly-typed model classes.
/// All reads are null-safe / TryGetProperty-guarded.
/// </summary>
public static class ReceiptBlobMapper
{
    // -------------------------------------------------------------------------
    // Low-level JSON helpers
    // -------------------------------------------------------------------------

    private static string Str(JsonElement owner, string key) =>
        owner.ValueKind == JsonValueKind.Object &&
        owner.TryGetProperty(key, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Only a JSON true literal counts; false, null, a missing key or the string "true" all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement owner, string key) =>
        owner.ValueKind == JsonValueKind.Object &&
        owner.TryGetProperty(key, out var v) &&
        v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns default(JsonElement) when the owner is not an object or lacks the key. Its ValueKind
    /// is Undefined, so handing it on to Str, Bool, Child or Array again yields "", false, default
    /// or an empty sequence, which lets lookups be chained without checks.
    /// </summary>
    private static JsonElement Child(JsonElement owner, string key)
    {
        // Needed because TryGetProperty throws InvalidOperationException on an element that is not
        // an object.
        if (owner.ValueKind != JsonValueKind.Object) return default;
        return owner.TryGetProperty(key, out var v) ? v : default;
    }

    /// <summary>
    /// Yields the items when the key names an array, otherwise an empty sequence, so the foreach
    /// loops over absent or mistyped arrays run zero times.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement owner, string key)
    {
        var arrayChild = Child(owner, key);
        // EnumerateArray is lazy, so the items are read only as the caller's loop advances.
        return arrayChild.ValueKind == JsonValueKind.Array
            ? arrayChild.EnumerateArray()
            : [];
    }

    // -------------------------------------------------------------------------
    // Receipt
    // -------------------------------------------------------------------------

    public static SalesOrderInfo ReadSalesOrderInfo(JsonElement request)
    {
        // A request without "blobData" still gives a result: every string is "" and nothing is
        // added to the lists.
        var blob     = Child(request, "blobData");
        // isCopy is read from the request itself, beside blobData, while the return flag further
        // down comes from inside blobData.
        var isCopy   = Bool(request, "isCopy");
        var info     = new SalesOrderInfo();

        // invoice (may be absent)
        var invoice = Child(blob, "invoice");
        // Invoice number, invoice date and all order lines come only from here. If the invoice
        // exists but lacks invoiceDate, OrderDate stays "" and paymentDate is not consulted.
        if (invoice.ValueKind == JsonValueKind.Object)
        {
            info.InvoiceNumber = Str(invoice, "invoiceNumber");
            info.OrderDate     = Str(invoice, "invoiceDate");

            // Sales-order lines are added before service-order lines, so SalesOrderLines holds the
            // product lines first, in source order, then the services.
            foreach (var line in Array(invoice, "invoiceLinesForSalesOrderLine"))
            {
                // Most line figures sit in a nested "common" object, while name and SKU are read
                // from the line itself; if "common" is missing, every figure is "".
                var common = Child(line, "common");
                info.SalesOrderLines.Add(new SalesOrderLineInfo
                {
                    ProductName                      = Str(line, "productName"),
                    ProductSku                       = Str(line, "skuNumber"),
                    Quantity                         = Str(common, "quantity"),
                    Price                            = Str(common, "grossUnitPrice"),
                    BasicNetUnitSalesPrice           = Str(common, "basicNetUnitSalesPrice"),
                    BasicGrossUnitSalesPrice         = Str(common, "basicGrossUnitSalesPrice"),
                    Discount                         = Str(common, "discount"),
                    DiscountAmount                   = Str(common, "discountAmount"),
                    TotalPrice                       = Str(common, "totalGrossAmount"),
                    // NOTE: "distributedGrossOrderDiscountPercentage" is a misleading field name —
                    // it holds a discount AMOUNT, not a percentage.
                    DistributedGrossOrderDiscountAmount = Str(common, "distributedGrossOrderDiscountPercentage"),
                    LineNote                         = Str(common, "lineNote"),
                    CampaignCode                     = Str(common, "campaignCode")
                });
            }

            // Service-order lines reuse SalesOrderLineInfo, with the service order number shown as
            // ProductName; SKU, line note and distributed discount are not set.
            foreach (var line in Array(invoice, "invoiceLinesForServiceOrder"))
            {
                var common = Child(line, "common");
                info.SalesOrderLines.Add(new SalesOrderLineInfo
                {
                    ProductName                = Str(line, "serviceOrderNumber"),
                    Quantity                   = Str(common, "quantity"),
                    Price                      = Str(common, "grossUnitPrice"),
                    BasicNetUnitSalesPrice     = Str(common, "basicNetUnitSalesPrice"),
                    BasicGrossUnitSalesPrice   = Str(common, "basicGrossUnitSalesPrice"),
                    Discount                   = Str(common, "discount"),
                    DiscountAmount             = Str(common, "discountAmount"),
                    TotalPrice                 = Str(common, "totalGrossAmount"),
                    CampaignCode               = Str(common, "campaignCode")
                });
            }
        }
        else
        {
            // Without an invoice object the receipt date comes from the payment date instead.
            info.OrderDate = Str(blob, "paymentDate");
        }

        // prePayment
        var prePayment = Child(blob, "prePayment");
        // Pre-payment totals and lines are read regardless of whether an invoice was present, so
        // both sections can fill the same result.
        if (prePayment.ValueKind == JsonValueKind.Object)
        {
            info.PreviouslyPrePaymentAmount = Str(prePayment, "previouslyPrePaidAmount");
            info.TotalAmountPrePaid         = Str(prePayment, "totalAmountPrePaid");
            info.TotalAmountOutstandingToPay = Str(prePayment, "totalAmountOutstandingToPay");

            // Unlike order lines, pre-payment lines hold their figures directly on the line rather
            // than under "common".
            foreach (var line in Array(prePayment, "prePaymentLines"))
            {
                info.PrePaymentLines.Add(new PrePaymentLine
                {
                    ProductName                         = Str(line, "productName"),
                    SkuNumber                           = Str(line, "skuNumber"),
                    Quantity                            = Str(line, "quantity"),
                    // NOTE: "grossUnitPrice" populates BOTH Price and GrossUnitPrice.
                    Price                               = Str(line, "grossUnitPrice"),
                    PrePaymentAmount                    = Str(line, "prePaymentAmount"),
                    GrossUnitPrice                      = Str(line, "grossUnitPrice"),
                    BasicGrossUnitSalesPrice            = Str(line, "basicGrossUnitSalesPrice"),
                    Discount                            = Str(line, "discount"),
                    DiscountAmount                      = Str(line, "discountAmount"),
                    TotalGrossAmount                    = Str(line, "totalGrossAmount"),
                    OutstandingAmountToPay              = Str(line, "outstandingAmountToPay"),
                    DistributedGrossOrderDiscountAmount = Str(line, "distributedGrossOrderDiscountPercentage"),
                    LineNote                            = Str(line, "lineNote")
                });
            }
        }

        // payments
        foreach (var p in Array(blob, "payments"))
        {
            // The JSON "lineType" becomes PaymentType, and the issuer and masked card number are
            // copied as given.
            info.Payments.Add(new Payment
            {
                PaymentType        = Str(p, "lineType"),
                Amount             = Str(p, "amount"),
                BankTerminalIssuer = Str(p, "bankTerminalIssuer"),
                BankTerminalMaskedPan = Str(p, "bankTerminalMaskedPAN")
            });
        }

        // giftCardLines
        foreach (var g in Array(blob, "giftCardLines"))
            info.GiftCardLines.Add(new GiftCardLine { GiftCardNumber = Str(g, "giftCardNumber"), Amount = Str(g, "amount") });

        // invoiceVatAmounts
        foreach (var v in Array(blob, "invoiceVatAmounts"))
            info.InvoiceVatLines.Add(new InvoiceVatLine { VatRate = Str(v, "vatRate"), Amount = Str(v, "amount"), NetAmount = Str(v, "netAmount") });

        // flat fields
        info.StoreName              = Str(blob, "retailStoreName");
        info.StoreVisitStreetAddress = Str(blob, "storeVisitAddressStreet");
        info.StoreVisitPostalCode    = Str(blob, "storeVisitAddressPostCode");
        info.StoreVisitCity          = Str(blob, "storeVisitAddressCity");
        info.StorePhone              = Str(blob, "storePhone");
        info.StoreEmail              = Str(blob, "storeEmail");
        info.CustomerNumber          = Str(blob, "customerNumber");
        info.SalesPerson             = Str(blob, "soldBy");
        info.BusinessRegNumber       = Str(blob, "businessRegistrationNumber");
        info.SalesOrderNumber        = Str(blob, "salesOrderNumber");
        // Must be set before ReceiptLabels.Apply runs, since the receipt title is chosen from this
        // flag.
        info.IsReturnReceipt         = Bool(blob, "isReturnReceipt");
        info.Note                    = Str(blob, "orderNote");
        // TotalAmount comes from the payment total, while the invoice gross total is read
        // separately; the two are not compared here.
        info.TotalAmount             = Str(blob, "totalPaymentAmount");
        info.InvoiceTotalGrossAmount = Str(blob, "invoiceTotalGrossAmount");
        info.TotalVatAmount          = Str(blob, "invoiceTotalVatAmount");
        info.TotalNetAmount          = Str(blob, "invoiceTotalNetAmount");
        info.TotalRoundingAmount     = Str(blob, "totalRoundingAmount");
        info.InfoText                = Str(blob, "infoText");
        info.OrderDiscountAmount     = Str(blob, "orderDiscountAmount");
        info.OrderDiscountPercentage = Str(blob, "orderDiscountPercentage");
        info.TotalDiscountAmount     = Str(blob, "totalDiscountAmount");
        info.TotalDiscountPercentage = Str(blob, "totalDiscountPercentage");

        // The key is singular but holds an array; each item gives one coupon with an amount and a
        // title.
        foreach (var c in Array(blob, "orderDiscountCoupon"))
            info.DiscountCoupons.Add(new DiscountCoupon { Amount = Str(c, "amount"), Title = Str(c, "title") });

        // Runs last so the return flag read above decides the title; for example isCopy true and
        // isReturnReceipt true give "Returkvittering (Kopi)". It also sets every label property to
        // a fixed Norwegian text.
        ReceiptLabels.Apply(info, isCopy);
        return info;
    }

    // -------------------------------------------------------------------------
    // GiftCard
    // -------------------------------------------------------------------------

    public static GiftCardData ReadGiftCard(JsonElement request)
    {
        // The gift card, voucher, right-to-exchange and click-and-collect readers each map a flat
        // blobData object and apply no labels.
        var blob = Child(request, "blobData");
        return new GiftCardData
        {
            Number      = Str(blob, "giftCardNumber"),
            ExpiryDate  = Str(blob, "expiryDate"),
            IssuedDate  = Str(blob, "issuedDate"),
            IssuedBy    = Str(blob, "issuedBy"),
            Amount      = Str(blob, "amount"),
            InfoText    = Str(blob, "infoText")
        };
    }

    // -------------------------------------------------------------------------
    // Voucher
    // -------------------------------------------------------------------------

    public static VoucherData ReadVoucher(JsonElement request)
    {
        var blob = Child(request, "blobData");
        // Same shape as the gift card, except the number comes from "creditVoucherNumber".
        return new VoucherData
        {
            Number     = Str(blob, "creditVoucherNumber"),
            ExpiryDate = Str(blob, "expiryDate"),
            IssuedDate = Str(blob, "issuedDate"),
            IssuedBy   = Str(blob, "issuedBy"),
            Amount     = Str(blob, "amount"),
            InfoText   = Str(blob, "infoText")
        };
    }

    // -------------------------------------------------------------------------
    // RightToExchange
    // -------------------------------------------------------------------------

    public static RightToExchangeData ReadRightToExchange(JsonElement request)
    {
        var blob = Child(request, "blobData");
        // Every field is read through Str, so a value sent as a JSON number rather than a string,
        // such as a line position of 3, comes out as "".
        return new RightToExchangeData
        {
            StoreNameAndNumber = Str(blob, "storeNameAndNumber"),
            IssuedDate         = Str(blob, "issuedDate"),
            SalesOrderNumber   = Str(blob, "salesOrderNumber"),
            SalesOrderLinePosition = Str(blob, "salesOrderLinePosition"),
            SkuNumber          = Str(blob, "skuNumber"),
            ProductName        = Str(blob, "productName"),
            InfoText           = Str(blob, "infoText"),
            ExpiryDate         = Str(blob, "expiryDate")
        };
    }

    // -------------------------------------------------------------------------
    // ClickAndCollect
    // -------------------------------------------------------------------------

    public static ClickAndCollectData ReadClickAndCollect(JsonElement request)
    {
        var blob = Child(request, "blobData");
        // Reservation details come straight from blobData; Lines is filled afterwards from the
        // "lines" array.
        var data = new ClickAndCollectData
        {
            ReservationName  = Str(blob, "reservationName"),
            ReservationPhone = Str(blob, "reservationPhone"),
            Date             = Str(blob, "date")
        };
        // Each line contributes only its SKU and product name; no quantity or price is read.
        foreach (var line in Array(blob, "lines"))
            data.Lines.Add(new ClickAndCollectLine { SkuNumber = Str(line, "skuNumber"), ProductName = Str(line, "productName") });
        return data;
    }
}
