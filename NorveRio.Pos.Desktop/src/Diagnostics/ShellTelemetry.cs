/*
 * Builds one ClientTelemetryReporter for the running shell, seeded with fixed identity fields and
 * wired to the auth session for its access token, revalidation requests and heartbeat requests.
 * While the object lives, AppLog output is routed to the reporter as pos.log events, and the
 * reporter is given SampleAsync to collect updater state and process counters. DisposeAsync undoes
 * the wiring in reverse order: log routing and the session handler are detached before the
 * reporter and the owned HttpClient are disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.Pos.Desktop.Updates;

namespace NorveRio.Pos.Desktop.Diagnostics;

/// <summary>
/// Publishes identity, process health, handled errors and logs for one
/// running NorveRio instance through its authenticated POS session.
/// </summary>
public sealed class ShellTelemetry : IAsyncDisposable
{
    /// <summary>
    /// Every request sent through this client times out after 5 seconds; the client is owned here
    /// and disposed last in DisposeAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly AuthCoordinator _auth;

    public ClientTelemetryReporter Reporter { get; }

    public ShellTelemetry(AppConfig config, string version, string browserVersion, AuthCoordinator auth)
    {
        _auth = auth;
        // The process object is only needed for its start time and session id while the identity
        // fields are built, so it is disposed when the constructor ends.
        using var process = Process.GetCurrentProcess();
        // The token is passed as a delegate so each report reads the current token, not the one at
        // construction; instance_id is a new GUID each time this object is built.
        Reporter = new ClientTelemetryReporter(
            _http,
            config,
            version,
            () => auth.AccessToken,
            new Dictionary<string, string>
            {
                ["app_version"] = version,
                ["machine_name"] = Environment.MachineName,
                ["process_id"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                ["process_started_at"] = process.StartTime.ToUniversalTime()
                    .ToString("O", CultureInfo.InvariantCulture),
                ["instance_id"] = Guid.NewGuid().ToString("N"),
                ["session_id"] = process.SessionId.ToString(CultureInfo.InvariantCulture),
                ["webview_version"] = browserVersion,
                ["executable_path"] = Environment.ProcessPath ?? "unknown",
            },
            SampleAsync,
            auth.RequestRevalidation,
            AppLog.ErrorLocalOnly);
        // A session change asks the reporter for an early heartbeat; the same handler is removed
        // in DisposeAsync.
        auth.SessionChanged += Reporter.RequestHeartbeat;
        AppLog.ReportWith((severity, message, error) =>
            Reporter.Report("pos.log", severity, message, error));
        Reporter.Report("pos.app.started", "INFO", "POS shell started");
        Reporter.Start();
    }

    private async Task<Dictionary<string, string>> SampleAsync(CancellationToken cancellation)
    {
        // These defaults survive a failed updater query: update_state stays "unknown" and
        // pending_update_version stays empty.
        var values = new Dictionary<string, string> { ["update_state"] = "unknown", ["pending_update_version"] = "" };
        try
        {
            var response = await UpdateClient.SendAsync(UpdateCommands.Status, cancellation);
            values["update_state"] = response.State;
            if (response.State == "ready")
            {
                values["pending_update_version"] = response.Version ?? "";
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception failure) when (failure is IOException or TimeoutException or OperationCanceledException
            or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Cancellation of this token is rethrown above; the listed failures, including an
            // OperationCanceledException from another source, are only logged locally so the
            // sample still carries the process counters.
            AppLog.ErrorLocalOnly("Could not read POS updater status for the heartbeat", failure);
        }

        using var process = Process.GetCurrentProcess();
        // Each counter goes through Sample, so one failing read leaves only its own key out.
        Sample("managed_heap_bytes", static () => GC.GetTotalMemory(forceFullCollection: false));
        Sample("gc_gen2_collections", static () => GC.CollectionCount(2));
        Sample("private_bytes", () => process.PrivateMemorySize64);
        Sample("working_set_bytes", () => process.WorkingSet64);
        Sample("handle_count", () => process.HandleCount);
        Sample("thread_count", () => process.Threads.Count);
        // Ticks are converted to whole milliseconds, e.g. 25,000,000 ticks / 10,000 = 2500 ms.
        Sample("cpu_total_ms", () => process.TotalProcessorTime.Ticks / TimeSpan.TicksPerMillisecond);
        // GR_GDIOBJECTS
        Sample("gdi_objects", () => GuiResources(process.Handle, 0));
        // GR_USEROBJECTS
        Sample("user_objects", () => GuiResources(process.Handle, 1));
        return values;

        void Sample(string name, Func<long> read)
        {
            try { values[name] = read().ToString(CultureInfo.InvariantCulture); }
            catch (Exception failure)
            {
                AppLog.ErrorLocalOnly("Could not read POS counter " + name, failure);
            }
        }
    }

    private static uint GuiResources(nint process, uint flags)
    {
        var resources = GetGuiResources(process, flags);
        var failure = Marshal.GetLastWin32Error();
        // A return of 0 can be a real count, so only a nonzero last error turns it into an
        // exception, which Sample then logs.
        if (resources == 0 && failure != 0)
        {
            throw new System.ComponentModel.Win32Exception(failure);
        }
        return resources;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetGuiResources(nint process, uint flags);

    public async ValueTask DisposeAsync()
    {
        // Log routing is detached first so no log line reaches the reporter while it is being
        // disposed.
        AppLog.ReportWith(null);
        _auth.SessionChanged -= Reporter.RequestHeartbeat;
        await Reporter.DisposeAsync();
        _http.Dispose();
    }
}
