using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorveRio.DeviceAuth;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.Pos.Printing;
using NorveRio.Pos.Windows.Printing;

namespace NorveRio.Pos.Desktop.Bridge;

/// <summary>
/// The <c>window.norverioElectronBridge</c> object the POS page talks to:
/// device signing, authentication session control, printer commands and the receipt
/// pipeline.
///
/// Every name below (<c>signDeviceChallenge</c>,
/// <c>ensureValidAccessToken</c>, ...) is the POS renderer's API: the web
/// client calls them in this camelCase form, so they cannot be renamed to
/// match .NET conventions without editing that client too.
///
/// Access tokens and the device *private* key never cross this boundary;
/// device signing only proves possession of the private key.
/// </summary>
public sealed class NorverioBridge
{
    private readonly AuthCoordinator auth;
    private readonly IDeviceKeyStore keys;
    private readonly Action<string, Dictionary<string, string?>>? _diagnostic;
    private readonly CancellationToken _stopping;
    private readonly NativePrintExecutor _printExecutor;

    public NorverioBridge(AuthCoordinator auth, IDeviceKeyStore keys,
        Action<string, Dictionary<string, string?>>? diagnostic = null,
        CancellationToken stopping = default)
    {
        this.auth = auth;
        this.keys = keys;
        _diagnostic = diagnostic;
        _stopping = stopping;
        _printExecutor = new NativePrintExecutor(TimeSpan.FromSeconds(30),
            error => AppLog.Warn("A printer operation failed after its caller stopped waiting", error));
    }

    public async Task<object?> InvokeAsync(string method, IReadOnlyList<JsonElement> arguments)
    {
        // Names starting with "print" plus openCashDrawer are timed and mapped from timeout or
        // busy into result objects; others let exceptions through.
        var printing = method.StartsWith("print", StringComparison.Ordinal) || method == "openCashDrawer";
        var started = printing ? Stopwatch.StartNew() : null;
        object? result;
        try
        {
            // Action names and the JS-facing outcome strings are an external
            // protocol, kept verbatim as literals on both sides.
            result = method switch
            {
                // --- receipts / printing -------------------------------------
                "openCashDrawer" => await OffThread(Printing.OpenCashDrawer, Argument(method, arguments, 0)),

                // --- authentication and device trust ---------------------------
                "ensureValidAccessToken" => await Completing(auth.EnsureValidAccessTokenAsync()),
                "logOut" => await Completing(auth.LogOutAsync()),
                "getDevicePublicKeyJwk" => keys.GetPublicKeyJwk(),
                "signDeviceChallenge" => keys.SignChallenge(String(method, arguments, 0)),
                "completeDeviceOnboarding" =>
                    await Completing(auth.CompleteDeviceOnboardingAsync(String(method, arguments, 0))),

                // --- printing --------------------------------------------------
                "listAvailablePrinters" => await _printExecutor.RunAsync(
                    _ => Task.FromResult<object?>(Printing.ListAvailablePrinters()),
                    _stopping),
                "printReceiptV2" => await OffThread(
                    request => Printing.PrintReceipt(request, withSignature: false),
                    Argument(method, arguments, 0)),
                "printReceiptLayout" => await OffThread(Printing.PrintReceiptLayout,
                    Argument(method, arguments, 0)),
                "printReturnReceipt" => await OffThread(
                    request => Printing.PrintReceipt(request, withSignature: true),
                    Argument(method, arguments, 0)),
                "printCreditVoucherV2" => await OffThread(Printing.PrintCreditVoucher,
                    Argument(method, arguments, 0)),
                "printGiftCardV2" => await OffThread(Printing.PrintGiftCard, Argument(method, arguments, 0)),
                "printRightToExchangeV2" => await OffThread(Printing.PrintRightToExchange,
                    Argument(method, arguments, 0)),
                "printClickAndCollectLabelV2" => await OffThread(Printing.PrintClickAndCollectLabel,
                    Argument(method, arguments, 0)),
                "printTestPageV2" => await OffThread(Printing.PrintTestPage, Argument(method, arguments, 0)),
                "printDocument" => await OffThread(Printing.PrintDocument, Argument(method, arguments, 0)),
                "printPriceTagV2" => await PrintPriceTagAsync(Argument(method, arguments, 0)),
                _ => throw new BridgeCallException($"Unknown NorveRio bridge method '{method}'"),
            };
        }
        catch (TimeoutException timeout) when (printing)
        {
            // A deadline expiring mid-write leaves the physical outcome unknown;
            // the caller must not assume it failed cleanly.
            AppLog.Warn($"Printer operation '{method}' timed out; its physical outcome is unknown", timeout);
            // mutation "unknown" tells the page the paper may already have been printed, so a
            // blind reprint can duplicate output.
            result = new { status = "error", outcome = "timeout", mutation = "unknown" };
        }
        catch (PrintOperationBusyException) when (printing)
        {
            // Busy is thrown before the job starts, so nothing was sent to the printer and a retry
            // is safe.
            result = new
            {
                status = "error",
                outcome = "busy",
                mutation = "notStarted",
            };
        }

        // Only printing calls have a stopwatch, so only they emit a pos.print.result diagnostic.
        if (started is not null)
        {
            // Raw driver text is never logged. Only the POS's structured
            // status object is inspected for its coarse outcome category.
            var serialized = JsonSerializer.SerializeToElement(result);
            // Results without "outcome" fall back to PrintBridge's "kind", then to "status"; a
            // result with none of them makes GetProperty throw here.
            var outcome = serialized.TryGetProperty("outcome", out var value) || serialized.TryGetProperty("kind", out value)
                ? value.GetString() ?? "unknown"
                : serialized.GetProperty("status").GetString() ?? "unknown";
            _diagnostic?.Invoke("pos.print.result", new()
            {
                ["operation"] = method,
                ["outcome"] = outcome,
                ["duration_ms"] = started.ElapsedMilliseconds.ToString(),
            });
        }
        return result;
    }

    /// <summary>
    /// Runs printer work on the executor so the WebView thread is not blocked by a driver call.
    /// </summary>
    private Task<object?> OffThread(Func<JsonElement, object?> job, JsonElement request) =>
        _printExecutor.RunAsync(_ => Task.FromResult(job(request)), _stopping);

    private Task<object?> PrintPriceTagAsync(JsonElement request) =>
        _printExecutor.RunAsync(async cancellation => await Printing.PrintPriceTagAsync(request, cancellation)
            .ConfigureAwait(false), _stopping);

    /// <summary>
    /// Shared by all bridge instances, so printer state lives for the whole process.
    /// </summary>
    private static readonly PrintBridge Printing = new(
        new SpoolerReceiptTransport(),
        (message, error) => AppLog.Warn(message, error));

    // Async so the answer reaches the WebView only after the state change
    // behind it.
    private static async Task<object?> Completing(Task work)
    {
        // Exceptions from the auth call propagate to the page instead of turning into a success
        // status.
        await work;
        return Success;
    }

    // Status objects handed back to the POS page.
    private static readonly object Success = new { status = "success" };
    private static readonly object PrinterNotAvailable = new { status = "printerNotAvailable" };
    private static readonly object Failure = new { status = "error" };

    // --- JavaScript values -> .NET ---------------------------------------

    private static JsonElement Argument(string method, IReadOnlyList<JsonElement> arguments, int index)
    {
        // Missing arguments are reported with the count needed; index 0 needs 1 argument.
        if (index >= arguments.Count)
        {
            throw new BridgeCallException(
                $"NorveRio bridge method '{method}' needs {index + 1} argument(s)");
        }
        return arguments[index];
    }

    private static string String(string method, IReadOnlyList<JsonElement> arguments, int index)
    {
        var value = Argument(method, arguments, index);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new BridgeCallException($"NorveRio bridge method '{method}' expects a string argument");
        }
        // A String kind never yields null, so the null-forgiving operator holds.
        return value.GetString()!;
    }

    private static string Str(JsonElement owner, string key) =>
        owner.ValueKind == JsonValueKind.Object
            && owner.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
}
