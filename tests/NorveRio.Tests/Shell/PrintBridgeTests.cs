/*
 * Exercises PrintBridge against an in-memory receipt transport, and for price tags against the
 * spooler transport aimed at loopback ports. Results are compared through the kind property of
 * their JSON form, so the tests check the answer shape the page sees rather than exceptions. The
 * last test checks NativePrintExecutor's one-operation-at-a-time rule and its timeout.
 */
using System.Text.Json;
using NorveRio.Pos.Desktop.Bridge;
using NorveRio.Pos.Printing;
using Xunit;

namespace NorveRio.Tests.Shell;

public class PrintBridgeTests
{
    /// <summary>Receipt jobs into memory; the printer named "missing" cannot be opened.</summary>
    sealed class MemoryTransport : IReceiptTransport
    {
        /// <summary>
        /// Each job adds one entry when it is disposed, so Completed shows whether Complete was
        /// called before the job was closed.
        /// </summary>
        public List<(string Printer, byte[] Bytes, bool Completed)> Jobs { get; } = [];

        /// <summary>
        /// Throwing here makes the printer named missing fail to open.
        /// </summary>
        public IReceiptJob Begin(string printerName) =>
            printerName == "missing" ? throw new PrinterNotAvailableException("not there") : new Job(this, printerName);

        public IReadOnlyList<string> ListPrinterNames() => ["TM-T88", "Zebra"];

        /// <summary>
        /// Price tags are not recorded, because this transport is used for receipt jobs.
        /// </summary>
        public Task SendPriceTagAsync(string address, string zpl, CancellationToken cancellationToken = default) => Task.CompletedTask;

        sealed class Job(MemoryTransport transport, string printer) : IReceiptJob
        {
            readonly BufferByteSink _sink = new();
            bool _completed;
            public IByteSink Sink => _sink;
            public void Complete() => _completed = true;
            public void Dispose() => transport.Jobs.Add((printer, _sink.ToArray(), _completed));
        }
    }

    /// <summary>
    /// Single quotes in the literal are turned into double quotes before parsing, so a value cannot
    /// contain an apostrophe.
    /// </summary>
    static JsonElement Request(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement;

    /// <summary>
    /// Each result is serialized to read kind, so any result type that has that property can be
    /// checked.
    /// </summary>
    static string Kind(object result) => JsonSerializer.SerializeToElement(result).GetProperty("kind").GetString()!;

    [Fact]
    public void EveryPrintMethodCompletesAJobOnTheNamedPrinter()
    {
        var transport = new MemoryTransport();
        var bridge = new PrintBridge(transport);
        // One request carries the fields all the print methods use, so the same element is passed
        // to all nine calls.
        var request = Request("{'receiptPrinterName':'TM-T88','text':'Test','blobData':{'salesOrderNumber':'1'},'blocks':[],'layout':{'version':1,'elements':[]}}");

        object[] results =
        [
            bridge.PrintReceipt(request, withSignature: true), bridge.PrintGiftCard(request), bridge.PrintCreditVoucher(request),
            bridge.PrintRightToExchange(request), bridge.PrintClickAndCollectLabel(request), bridge.PrintTestPage(request),
            bridge.PrintDocument(request), bridge.PrintReceiptLayout(request), bridge.OpenCashDrawer(request),
        ];

        Assert.All(results, result => Assert.Equal("success", Kind(result)));
        // Nine results give nine jobs: each method, including OpenCashDrawer, opens and completes
        // one job.
        Assert.Equal(9, transport.Jobs.Count);
        Assert.All(transport.Jobs, job => Assert.True(job.Completed && job.Printer == "TM-T88" && job.Bytes.Length > 0));
        // Jobs[0] comes from PrintReceipt with withSignature: true, and its bytes are decoded with
        // the code page from ReceiptJobTests.
        Assert.Contains("Kundesignatur", Printing.ReceiptJobTests.Cp1252.GetString(transport.Jobs[0].Bytes));
        Assert.Equal(["TM-T88", "Zebra"], JsonSerializer.SerializeToElement(bridge.ListAvailablePrinters()).EnumerateArray().Select(p => p.GetProperty("label").GetString()));
    }

    [Fact]
    public void AnUnavailablePrinterAndABadDocumentAreAnsweredNotThrown()
    {
        var transport = new MemoryTransport();
        var bridge = new PrintBridge(transport);

        // A PrinterNotAvailableException from Begin comes back as the printerNotAvailable kind.
        Assert.Equal("printerNotAvailable", Kind(bridge.PrintTestPage(Request("{'receiptPrinterName':'missing'}"))));
        // Refused before any printer is opened.
        Assert.Equal("error", Kind(bridge.PrintDocument(Request("{'receiptPrinterName':'TM-T88','blocks':[{'type':'video'}]}"))));
        Assert.Equal("error", Kind(bridge.PrintReceiptLayout(Request("{'receiptPrinterName':'TM-T88','layout':{'version':2,'elements':[]}}"))));
        Assert.Empty(transport.Jobs);
    }

    [Fact]
    public async Task PriceTagsNeedTheZebraTypeAndAReachablePrinter()
    {
        var bridge = new PrintBridge(new NorveRio.Pos.Windows.Printing.SpoolerReceiptTransport());

        // An unsupported printer type throws instead of returning an error kind.
        await Assert.ThrowsAsync<NotSupportedException>(() => bridge.PrintPriceTagAsync(Request("{'priceTagPrinterType':'OTHER'}")));
        // Nothing listens on FreePort's port, so the connection fails and comes back as an error
        // kind; an address of ':0' with empty ZPL does too.
        var closed = $"127.0.0.1:{Servers.FreePort()}";
        Assert.Equal("error", Kind(await bridge.PrintPriceTagAsync(Request($"{{'priceTagPrinterType':'ZEBRA_RFID_SGTIN','priceTagPrinterName':'{closed}','zpl':'^XA^XZ'}}"))));
        Assert.Equal("error", Kind(await bridge.PrintPriceTagAsync(Request("{'priceTagPrinterType':'ZEBRA_RFID_SGTIN','priceTagPrinterName':':0','zpl':''}"))));
    }

    [Fact]
    public async Task ASecondPrinterOperationIsRefusedWhileOneRuns()
    {
        // With a 200 ms timeout, the first operation waits on release, which is only set after the
        // checks, so it times out. A second call made while it runs is refused as busy.
        var executor = new NativePrintExecutor(TimeSpan.FromMilliseconds(200));
        var release = new TaskCompletionSource<object?>();
        var first = executor.RunAsync(_ => release.Task);

        await Assert.ThrowsAsync<PrintOperationBusyException>(() => executor.RunAsync(_ => Task.FromResult<object?>(null)));
        await Assert.ThrowsAsync<TimeoutException>(() => first);
        // Completing release lets the abandoned operation finish.
        release.SetResult(null);
    }
}
