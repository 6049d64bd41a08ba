using System.Net.Sockets;
using System.Text.Json;
using NorveRio.Pos.Jobs;
using NorveRio.Pos.Model;
using NorveRio.Pos.Printing;

namespace NorveRio.Pos.Desktop.Bridge;

// What a native method tells the page when something goes wrong on this
// machine. Everything in it is safe to show in the page's own error banners.
public sealed class BridgeCallException(string message) : Exception(message);

// Turns failures that have a meaning the page acts on into frames it can
// understand, and everything else into a short sentence that is safe to show.
public static class BridgeFailure {
    // Methods whose whole job is about the hardware at reception. Every one of
    // them resolves, because a rejected print call leaves the page nothing to
    // classify.
    private static readonly HashSet<string> NeverReject = [
        "openCashDrawer", "printReceiptV2", "printReturnReceipt", "printCreditVoucherV2", "printGiftCardV2", "printRightToExchangeV2",
        "printClickAndCollectLabelV2", "printTestPageV2", "printReceiptLayout", "printDocument", "printPriceTagV2"
    ];

    /// <summary>
    /// The page maps the resolved result for these methods instead of waiting for a rejected
    /// promise.
    /// </summary>
    public static bool MustResolve(string method) => NeverReject.Contains(method);

    /// <summary>
    /// Only an unavailable printer gets its own kind; the page treats every other failure the same
    /// way.
    /// </summary>
    public static object ResolutionFor(Exception error) => error is PrinterNotAvailableException
        ? new { kind = "printerNotAvailable" }
        : new { kind = "error" };

    /// <summary>
    /// Only BridgeCallException carries its own message through; every other case gets a fixed
    /// sentence.
    /// </summary>
    public static string SafeMessage(Exception error) => error switch {
        PrinterNotAvailableException => "The receipt printer could not be opened.",
        PrinterSpoolerException => "The receipt printer rejected the job.",
        SocketException or TimeoutException => "The printer did not respond.",
        PrintOperationBusyException => "Another printer operation is still in progress.",
        JsonException => "The request from the page could not be read.",
        BridgeCallException => error.Message,
        OperationCanceledException => "The operation was cancelled.",
        UnauthorizedAccessException => "NorveRio is not allowed to do that on this machine.",
        HttpRequestException => "NorveRio could not reach the server.",
        NotSupportedException => "That is not supported on this machine.",
        _ => "Something went wrong in the NorveRio desktop client. The details are in its log.",
    };
}

public sealed class PrintOperationBusyException()
    : Exception("Another printer operation is still in progress.");

// Runs every printer and WebView2 call off the browser thread.
public sealed class NativePrintExecutor(TimeSpan deadline, Action<Exception>? logLateFailure = null) {
    // Without a guard here, pressing print five times during a printer outage
    // queues five jobs that each resolve only after the outage is over.
    private int _busy;

    public async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken stopping = default
    ) {
        stopping.ThrowIfCancellationRequested();
        // A second call made while one is running fails at once instead of waiting behind it.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            throw new PrintOperationBusyException();
        // The flag is taken and returned by the worker, not by the awaiter.
        var work = Task.Run(async () => {
            try {
                stopping.ThrowIfCancellationRequested();
                return await operation(stopping).ConfigureAwait(false);
            } finally {
                Volatile.Write(ref _busy, 0);
            }
        });
        // On timeout or cancellation the caller gets an exception, but the work itself is not
        // stopped.
        try { return await work.WaitAsync(deadline, stopping).ConfigureAwait(false); }
        catch {
            // Failures that arrive after the caller has stopped waiting are still read and logged,
            // so they are never left unobserved.
            work.ContinueWith(failed => {
                var observed = failed.Exception;
                try { logLateFailure?.Invoke(observed!); } catch { }
            }, CancellationToken.None,
               TaskContinuationOptions.NotOnRanToCompletion |
               TaskContinuationOptions.NotOnCanceled |
               TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            throw;
        }
    }
}

// Exactly what the page receives. No answer carries an exception's own words.
public sealed class PrintBridge(IReceiptTransport transport, Action<string, Exception?>? log = null) {
    public static readonly object Success = new { kind = "success" };
    public static readonly object PrinterNotAvailable = new { kind = "printerNotAvailable" };
    public static readonly object Failure = new { kind = "error" };

    /// <summary>
    /// A missing key, a non-string value or a request that is not an object all read as an empty
    /// string.
    /// </summary>
    private static string Str(JsonElement owner, string key) =>
        owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? ""
            : "";

    // Every print method answers with the same map the iOS client does: success,
    // printerNotAvailable, or error.
    public object Print(JsonElement request, Action<ReceiptPrinter, JsonElement> job) {
        var printerName = Str(request, "receiptPrinterName");
        var printerType = Str(request, "receiptPrinterType");
        try {
            // The job is disposed even on failure; it is completed only after the printer commands
            // were written without error.
            using var receiptJob = transport.Begin(printerName);
            var printer = PrinterFactory.Create(printerType, receiptJob.Sink);
            job(printer, request);
            // Any exception other than these two goes to the caller unchanged.
            receiptJob.Complete();
            return Success;
        } catch (PrinterNotAvailableException ex) {
            log?.Invoke($"Receipt printer '{printerName}' is not available", ex);
            return PrinterNotAvailable;
        } catch (PrinterSpoolerException ex) {
            log?.Invoke($"Printing to '{printerName}' failed", ex);
            return Failure;
        }
    }

    public object PrintReceipt(JsonElement request, bool withSignature) =>
        Print(request, (printer, payload) => {
            var info = ReceiptBlobMapper.ReadSalesOrderInfo(payload);
            PrintJobs.PrintReceipt(printer, info, withSignature, false);
        });

    public object PrintGiftCard(JsonElement request) =>
        Print(request, (printer, payload) => PrintJobs.PrintGiftCard(printer, ReceiptBlobMapper.ReadGiftCard(payload)));

    public object PrintCreditVoucher(JsonElement request) =>
        Print(request, (printer, payload) => PrintJobs.PrintVoucher(printer, ReceiptBlobMapper.ReadVoucher(payload)));

    public object PrintRightToExchange(JsonElement request) =>
        Print(request, (printer, payload) => PrintJobs.PrintRightToExchange(printer, ReceiptBlobMapper.ReadRightToExchange(payload)));

    public object PrintClickAndCollectLabel(JsonElement request) =>
        Print(request, (printer, payload) => PrintJobs.PrintClickAndCollectLabel(printer, ReceiptBlobMapper.ReadClickAndCollect(payload)));

    public object PrintTestPage(JsonElement request) =>
        Print(
            request,
            (printer, payload) => PrintJobs.PrintTestPage(printer, Str(payload, "text"))
        );

    // The layout-composed document print. An invalid document is answered
    // with an error before the printer is opened.
    public object PrintDocument(JsonElement request) {
        PrintDocument document;
        try {
            // This printer writes into a throwaway buffer; it is built only to learn the maximum
            // image width for the mapper.
            var printer = PrinterFactory.Create(
                Str(request, "receiptPrinterType"),
                new BufferByteSink()
            );
            document = PrintDocumentMapper.Read(request, printer.MaxImageWidthDots);
        } catch (InvalidDocumentException ex) {
            log?.Invoke("printDocument rejected an invalid document", ex);
            return Failure;
        }

        // The parsed document is printed on a second printer created by Print for the real job.
        return Print(request, (printer, _) => DocumentJob.Print(printer, document));
    }

    public object PrintReceiptLayout(JsonElement request) {
        var printerName = Str(request, "receiptPrinterName");
        byte[] bytes;
        try {
            var layout = ReceiptLayoutMapper.Read(request);
            // The whole layout is rendered into memory first, so a bad layout fails before the
            // printer is opened.
            var sink = new BufferByteSink();
            var printer = PrinterFactory.Create(Str(request, "receiptPrinterType"), sink);
            ReceiptLayoutJob.Print(printer, layout);
            bytes = sink.ToArray();
        } catch (Exception ex) when (ex is InvalidDocumentException or ArgumentException or OverflowException) {
            log?.Invoke("printReceiptLayout rejected an invalid layout", ex);
            return Failure;
        }

        try {
            using var job = transport.Begin(printerName);
            job.Sink.Write(bytes);
            job.Complete();
            return Success;
        } catch (PrinterNotAvailableException ex) {
            log?.Invoke($"Receipt printer '{printerName}' is not available", ex);
            return PrinterNotAvailable;
        } catch (PrinterSpoolerException ex) {
            log?.Invoke($"Printing to '{printerName}' failed", ex);
            return Failure;
        }
    }

    public object OpenCashDrawer(JsonElement request) =>
        Print(
            request,
            (printer, _) => printer.OpenCashDrawer()
        );

    public object ListAvailablePrinters() =>
        transport.ListPrinterNames().Select(name => new { label = name }).ToArray();

    // Sends a ZEBRA_RFID_SGTIN batch to a Zebra label printer.
    public async Task<object> PrintPriceTagAsync(JsonElement request, CancellationToken cancellationToken = default) {
        var type = Str(request, "priceTagPrinterType");
        // Any other type throws instead of returning Failure, so the caller's general error
        // handling shows the message.
        if (type != "ZEBRA_RFID_SGTIN") throw new NotSupportedException($"Unsupported price tag printer type '{type}'");

        var address = Str(request, "priceTagPrinterName");
        var zpl = Str(request, "zpl");
        try {
            await transport.SendPriceTagAsync(address, zpl, cancellationToken).ConfigureAwait(false);
            return Success;
        } catch (Exception ex) when (ex is IOException or SocketException or ArgumentException or TimeoutException) {
            log?.Invoke($"Price tag printer '{address}' failed", ex);
            return Failure;
        }
    }
}
