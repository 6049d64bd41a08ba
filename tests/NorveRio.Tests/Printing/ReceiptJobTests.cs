using System.Text;
using System.Text.Json;
using NorveRio.Pos.Jobs;
using NorveRio.Pos.Model;
using NorveRio.Pos.Printing;
using Xunit;

namespace NorveRio.Tests.Printing;

// Each receipt kind from request JSON to the bytes that reach the sink, joined as PrintBridge joins them.
public class ReceiptJobTests
{
    /// <summary>
    /// Code page 1252 maps each byte to one char, so letters such as Å and ø compare directly.
    /// </summary>
    internal static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);
    /// <summary>
    /// ESC/POS: ESC @ resets the printer, GS V B cuts, ESC E 1 turns on bold, and GS ! 0x01 gives
    /// double height while 0x11 gives double height and width.
    /// </summary>
    static readonly string Init = "\x1b@\x1bt\x10", Cut = "\x1dVB\0", BoldOn = "\x1b" + "E\x01", Big = "\x1d!\x01", Huge = "\x1d!\x11";

    internal static string Render(Action<ReceiptPrinter> job)
    {
        var sink = new BufferByteSink();
        // Output is captured in memory rather than sent to a device.
        job(PrinterFactory.Create("", sink));
        return Cp1252.GetString(sink.ToArray());
    }

    /// <summary>
    /// Single quotes stand in for double quotes, so no test text may contain an apostrophe.
    /// </summary>
    internal static JsonElement Json(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement;

    /// <summary>
    /// GS k 0x49 is CODE128, and its length byte counts the "{B" code-set prefix plus the content;
    /// SO1001 gives 8.
    /// </summary>
    static string Barcode(string content) => "\x1dk\x49" + (char)(content.Length + 2) + "{B" + content;

    const string Sale = @"{'isCopy':true,'blobData':{'retailStoreName':'Butikk Oslo','salesOrderNumber':'1001',
        'invoice':{'invoiceNumber':'F-7','invoiceDate':'2026-12-01','invoiceLinesForSalesOrderLine':[
          {'productName':'Genser','skuNumber':'SKU1','common':{'quantity':'1.00','grossUnitPrice':'499.00','totalGrossAmount':'449.00','discount':'10%','basicGrossUnitSalesPrice':'499.00'}}]},
        'giftCardLines':[{'giftCardNumber':'G1','amount':'100.00'}],
        'invoiceVatAmounts':[{'vatRate':'25','amount':'89.80','netAmount':'359.20'}],
        'prePayment':{'previouslyPrePaidAmount':'50.00','totalAmountOutstandingToPay':'0.00','prePaymentLines':[{'productName':'Jakke','skuNumber':'SKU2','prePaymentAmount':'200.00','outstandingAmountToPay':'0.00'}]},
        'payments':[{'lineType':'VISA','amount':'300.00','bankTerminalIssuer':'Visa','bankTerminalMaskedPAN':'****1234'},{'lineType':'CASH','amount':'149.00'}],
        'totalPaymentAmount':'449.00','infoText':'Takk for handelen'}}";

    [Fact]
    public void SalesReceipt()
    {
        var info = ReceiptBlobMapper.ReadSalesOrderInfo(Json(Sale));
        var plain = Render(p => PrintJobs.PrintReceipt(p, info, withSignature: false, openDrawer: false));
        var signed = Render(p => PrintJobs.PrintReceipt(p, info, withSignature: true, openDrawer: true));

        Assert.StartsWith(Init, plain);
        Assert.EndsWith(Cut, plain);
        Assert.Contains(BoldOn + Big + "Kvittering (Kopi)\n", plain);
        // On a 48-character line, the columns end at 26, 36 and 48, and numbers are right-aligned.
        Assert.Contains("Produkt             Antall      Pris       Beløp\n", plain);
        Assert.Contains("SKU1                  1.00    499.00      449.00\n", plain);
        Assert.Contains("Opprinnelig pris: 499.00\nRabatt: 10%\n", plain);
        Assert.Contains("Gavekort              1.00    100.00      100.00\n", plain);
        Assert.Contains("MVA:25% av 359.20                          89.80\n", plain);
        Assert.Contains("Forskuddsbetaling", plain);
        Assert.Contains("Forskuddsbetalt:                          -50.00\n", plain);
        // Big text is double height only, so the total keeps its full-width line.
        Assert.Contains(Big + "Å Betale (NOK)" + new string(' ', 28) + "449.00\n", plain);
        // Cash before card payments.
        Assert.True(plain.IndexOf("Kontant") < plain.IndexOf("Visa\n****1234"));
        Assert.Contains(Barcode("SO1001"), plain);
        Assert.DoesNotContain("Kundesignatur", plain);
        // The drawer pulse ESC p appears only with openDrawer, and the signature block only with
        // withSignature.
        Assert.DoesNotContain("\x1bp", plain);
        Assert.Contains("Kundesignatur", signed);
        // The drawer pulse comes last, just before the cut.
        Assert.EndsWith("\x1bp\0\x19\xfa" + Cut, signed);
    }

    [Fact]
    public void GiftCardVoucherExchangeAndLabelSlips()
    {
        var gift = Render(p => PrintJobs.PrintGiftCard(p, ReceiptBlobMapper.ReadGiftCard(Json("{'blobData':{'giftCardNumber':'555','amount':'500.00'}}"))));
        Assert.Contains(Huge + "Gavekort\n", gift);
        Assert.Contains(BoldOn + "Gavekort nr.   555\n", gift);
        Assert.Contains(Barcode("GC555"), gift);

        var voucher = Render(p => PrintJobs.PrintVoucher(p, ReceiptBlobMapper.ReadVoucher(Json("{'blobData':{'creditVoucherNumber':'77','amount':'20.00'}}"))));
        Assert.Contains("Tilgodelapp\n", voucher);
        Assert.Contains("Verdi             20.00\n", voucher);
        Assert.Contains(Barcode("CV77"), voucher);

        var exchange = Render(p => PrintJobs.PrintRightToExchange(p, ReceiptBlobMapper.ReadRightToExchange(Json("{'blobData':{'salesOrderNumber':'1001','salesOrderLinePosition':'3','productName':'Sko'}}"))));
        Assert.Contains("Byttelapp\n", exchange);
        Assert.Contains("Produktnavn     Sko\n", exchange);
        Assert.Contains(Barcode("SO10013"), exchange);

        var label = Render(p => PrintJobs.PrintClickAndCollectLabel(p, ReceiptBlobMapper.ReadClickAndCollect(Json("{'blobData':{'reservationName':'Kari','date':'1.1','lines':[{'skuNumber':'S9','productName':'Lue'}]}}"))));
        Assert.Contains(Huge + "CLICK & COLLECT\n", label);
        Assert.Contains(Big + "Kari\n", label);
        Assert.Contains("Date: 1.1\n\nS9\nLue\n", label);

        var test = Render(p => PrintJobs.PrintTestPage(p, "Testside"));
        Assert.Equal(Init + "\n" + BoldOn + Huge + "Testside\n\n" + Cut, test);
        foreach (var slip in new[] { gift, voucher, exchange, label }) { Assert.StartsWith(Init, slip); Assert.EndsWith(Cut, slip); }
    }

    [Fact]
    public void ReceiptLayout()
    {
        var layout = ReceiptLayoutMapper.Read(Json(@"{'layout':{'version':1,'elements':[
            {'type':'text','text':'Hei','size':'big','bold':true},
            {'type':'columns','first':'A','cells':[{'text':'1','width':4},{'text':'2','width':6}]},
            {'type':'edgePair','left':'Sum','right':'9.00'},
            {'type':'labelValueGroup','rows':[{'label':'Nr','value':'5'},{'label':'Kunde','value':'K'}],'boldFirst':true},
            {'type':'rule'},{'type':'blank','count':2},
            {'type':'barcode','prefix':'SO','data':'42','suffix':''}]}}"));
        var output = Render(p => ReceiptLayoutJob.Print(p, layout));

        Assert.Contains(BoldOn + Big + "Hei\n", output);
        // The first column takes what the cells leave (48 - 4 - 6 = 38), and cells are
        // right-aligned within their widths.
        Assert.Contains("A" + new string(' ', 37) + "   1     2\n", output);
        // An edge pair pads out to the full 48 characters.
        Assert.Contains("Sum" + new string(' ', 41) + "9.00\n", output);
        // GS ! 0 resets the size to normal before the bold first row.
        Assert.Contains(BoldOn + "\x1d!\0Nr      5\n", output);
        // A rule fills one whole 48-character line.
        Assert.Contains(new string('-', 48) + "\n", output);
        Assert.Contains(Barcode("SO42"), output);
        Assert.EndsWith(Cut, output);
    }

    [Fact]
    public void PrintDocument()
    {
        var request = Json(@"{'blocks':[
            {'type':'text','centered':false,'spans':[{'text':'Kort '},{'text':'fet','bold':true}]},
            {'type':'barcodeItf','data':'1234'},
            {'type':'qr','data':'https://x','centered':true},
            {'type':'image','widthDots':10,'heightDots':1,'base64Bits':'/8A='}]}");
        // Images wider than MaxImageWidthDots are refused while mapping, as the 577-dot case below
        // shows.
        var document = PrintDocumentMapper.Read(request, PrinterFactory.Create("", new BufferByteSink()).MaxImageWidthDots);
        var output = Render(p => DocumentJob.Print(p, document));

        // The 8-column line is indented by (48 - 8) / 2.
        Assert.Contains(new string(' ', 20) + "Kort " + BoldOn + "fet\x1b" + "E\0\n", output);
        // GS k 0x46 is ITF with a length byte, here 4 digits.
        Assert.Contains("\x1dk\x46\x04" + "1234", output);
        // The QR code is centered with ESC a 1, stored with a length of 12 (3 + 9 data bytes),
        // printed, and then alignment goes back to left.
        Assert.Matches("\x1b" + "a\x01(\x1d\\(k[^\x1d]+)+\x1d\\(k\x0c\0" + "1P0https://x\x1d\\(k\x03\0" + "1Q0\x1b" + "a\0", output);
        // 10 dots round up to 2 bytes per row, the image is 1 row high, and the bits FF C0 follow.
        Assert.Contains("\x1dv0\0\x02\0\x01\0\xff\xc0\n", output);
        Assert.EndsWith(Cut, output);
    }

    [Fact]
    public void DocumentTextWrapsAtSpacesAndBreaksLongWords()
    {
        var words = string.Join(" ", Enumerable.Repeat("abcdefghij", 5)) + " " + new string('z', 50);
        var document = new PrintDocument([new TextBlock(false, [new DocumentSpan(words, false, false)])]);
        var lines = Render(p => DocumentJob.Print(p, document)).Split('\n');

        // Wrapping breaks at the last space within 48 columns: four words and three spaces make
        // 43, and a fifth word would reach 54.
        Assert.Equal(string.Join(" ", Enumerable.Repeat("abcdefghij", 4)), lines[0].Substring(Init.Length));
        Assert.Equal("abcdefghij", lines[1]);
        // A word longer than a line is cut at 48 characters, leaving 2 for the next line.
        Assert.Equal(new string('z', 48), lines[2]);
        Assert.Equal("zz", lines[3]);
    }

    /// <summary>
    /// Also refused: a zero width, an odd ITF digit count, bit data shorter than 8 x 2 dots needs,
    /// and a width over 576.
    /// </summary>
    [Theory]
    [InlineData("{'type':'video'}", "unknown block type")]
    [InlineData("{'type':'image','widthDots':0,'heightDots':1,'base64Bits':''}", "out of range")]
    [InlineData("{'type':'barcodeItf','data':'123'}", "even number")]
    [InlineData("{'type':'image','widthDots':8,'heightDots':2,'base64Bits':'/w=='}", "do not match")]
    [InlineData("{'type':'image','widthDots':577,'heightDots':1,'base64Bits':''}", "577 dots wide")]
    public void DocumentMapperRefusesBadBlocks(string block, string reason)
    {
        var error = Assert.Throws<InvalidDocumentException>(() => PrintDocumentMapper.Read(Json("{'blocks':[" + block + "]}"), 576));
        Assert.Contains(reason, error.Message);
    }

    /// <summary>
    /// Blank counts must be between 1 and 32.
    /// </summary>
    [Theory]
    [InlineData("{'type':'shape'}", "Unknown receipt element type")]
    [InlineData("{'type':'text','text':'x','size':'giant'}", "Unknown receipt text size")]
    [InlineData("{'type':'blank','count':33}", "between 1 and 32")]
    public void LayoutMapperRefusesBadElements(string element, string reason)
    {
        var error = Assert.Throws<InvalidDocumentException>(() => ReceiptLayoutMapper.Read(Json("{'layout':{'version':1,'elements':[" + element + "]}}")));
        Assert.Contains(reason, error.Message);
    }
}
