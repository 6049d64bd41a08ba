/*
 * Sends receipts to a Windows print queue as RAW documents and price-tag ZPL to a network printer
 * over TCP. Begin opens the printer and starts a document and a page, then hands the handle to a
 * SpoolerJob. The caller writes through its Sink, calls Complete and disposes the job. Disposing
 * deletes an unfinished document and closes the handle.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using NorveRio.Pos.Printing;

namespace NorveRio.Pos.Windows.Printing;

/// <summary>
/// Receipts go as RAW jobs through the Windows print spooler (winspool.drv); price tags go as ZPL
/// over TCP to <c>host[:port]</c>, port 9100 unless given.
/// </summary>
public sealed class SpoolerReceiptTransport : IReceiptTransport
{
    private const int DefaultPriceTagPort = 9100;
    /// <summary>
    /// Applies separately to the connect and to the write; the flush has no limit of its own.
    /// </summary>
    private static readonly TimeSpan PriceTagTimeout = TimeSpan.FromSeconds(10);

    public IReceiptJob Begin(string printerName)
    {
        // A failed open becomes PrinterNotAvailableException; later failures become
        // PrinterSpoolerException.
        if (!OpenPrinter(printerName, out var printer, nint.Zero))
            throw new PrinterNotAvailableException($"The printer '{printerName}' could not be opened.", new Win32Exception(Marshal.GetLastWin32Error()));
        try
        {
            var document = new DocInfo { DocumentName = "NorveRio receipt", DataType = "RAW" };
            // Level 1 takes a DOC_INFO_1, and RAW hands the bytes to the printer without driver
            // rendering. A job id of zero means failure.
            if (StartDocPrinter(printer, 1, document) == 0) throw SpoolerFailure("start a document");
            if (!StartPagePrinter(printer))
            {
                // Built before EndDocPrinter runs, so it records the StartPagePrinter error rather
                // than one that EndDocPrinter might set.
                var failure = SpoolerFailure("start a page");
                EndDocPrinter(printer);
                throw failure;
            }
            return new SpoolerJob(printer);
        }
        catch
        {
            // Runs only on failure; on success the SpoolerJob owns the handle and closes it when
            // disposed.
            ClosePrinter(printer);
            throw;
        }
    }

    public IReadOnlyList<string> ListPrinterNames()
    {
        const int local = 0x2, connections = 0x4;
        // Asks for local printers and connections at level 4. Without a buffer, this call only
        // reports the size needed, and its result is ignored.
        EnumPrinters(local | connections, null, 4, nint.Zero, 0, out var needed, out _);
        if (needed == 0) return [];
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(local | connections, null, 4, buffer, needed, out _, out var count)) throw SpoolerFailure("list the printers");
            var names = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                // Entries sit back to back from the start of the buffer. PtrToStructure copies the
                // names into managed strings before the buffer is freed.
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * Marshal.SizeOf<PrinterInfo4>());
                if (info.PrinterName is { } name) names.Add(name);
            }
            return names;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public async Task SendPriceTagAsync(string address, string zpl, CancellationToken cancellationToken = default)
    {
        var separator = address.LastIndexOf(':');
        var host = separator < 0 ? address : address.Substring(0, separator);
        var port = separator < 0 ? DefaultPriceTagPort : int.Parse(address.Substring(separator + 1));
        // An empty host, as in ":9100", or a port outside 1 to 65535 is refused.
        if (host.Length == 0 || port is < 1 or > 65535) throw new ArgumentException($"'{address}' is not a printer address.", nameof(address));
        using var client = new TcpClient();
        // WaitAsync gives up with TimeoutException after 10 seconds or on cancellation, and the
        // client is disposed when the method leaves.
        await client.ConnectAsync(host, port).WaitAsync(PriceTagTimeout, cancellationToken).ConfigureAwait(false);
        var bytes = Encoding.UTF8.GetBytes(zpl);
        var stream = client.GetStream();
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).WaitAsync(PriceTagTimeout, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the last Win32 error when called, so it must follow the failing call with no other
    /// P/Invoke in between.
    /// </summary>
    private static PrinterSpoolerException SpoolerFailure(string what) =>
        new($"The print spooler could not {what}.", new Win32Exception(Marshal.GetLastWin32Error()));

    /// <summary>One RAW document; disposing without Complete deletes it from the queue.</summary>
    private sealed class SpoolerJob(nint printer) : IReceiptJob, IByteSink
    {
        private bool _completed;
        private bool _disposed;

        public IByteSink Sink => this;

        public void Write(ReadOnlySpan<byte> bytes)
        {
            // Each write goes straight to the spooler, and writing fewer bytes than given counts
            // as a failure.
            var data = bytes.ToArray();
            if (!WritePrinter(printer, data, data.Length, out var written) || written != data.Length)
                throw SpoolerFailure("send the receipt to the printer");
        }

        public void Complete()
        {
            // If EndPagePrinter fails, EndDocPrinter is skipped and the job stays incomplete, so
            // Dispose aborts it.
            if (!EndPagePrinter(printer) || !EndDocPrinter(printer)) throw SpoolerFailure("finish the document");
            _completed = true;
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the handle is closed only once.
            if (_disposed) return;
            _disposed = true;
            if (!_completed) AbortPrinter(printer);
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// A class, so it is passed as a pointer to a DOC_INFO_1; the field order must match that
    /// structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? DocumentName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DataType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out nint printer, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint printer, int level, [In] DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, nint buffer, int bufferSize, out int needed, out int returned);
}
