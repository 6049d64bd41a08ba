/*
 * Starts the POS desktop shell. A direct launch from the install folder without --from-updater is
 * handed to the updater executable, which gets the same arguments, and this process then exits.
 * Otherwise the shell loads its config, logging, crash reporting, a single-instance mutex and an
 * installation lock, then runs a WinForms loop. That loop shows a splash, imports a legacy device
 * identity, builds the auth coordinator and creates the WebView main window once the splash is
 * visible. A second launch sends one byte over a named pipe so the first instance comes to the
 * front, and the updater dialog polls a separate pipe every 500 ms.
 */
using System.IO.Pipes;
using System.Net.Http;
using NorveRio.CrashReporting;
using NorveRio.DeviceAuth;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.Pos.Desktop.Bridge;
using NorveRio.Pos.Windows.Security;

namespace NorveRio.Pos.Desktop;

public static class Program
{
    /// <summary>
    /// The order of steps matters. The updater redirect runs before any initialization, so a
    /// redirected launch opens no log or lock. The single-instance check runs before the crash
    /// reporter and installation lock, so a losing launch only hands over and exits. Startup
    /// failures close the splash, report the error and show a message box.
    /// </summary>
    [STAThread]
    private static void Main(string[] arguments)
    {
        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorveRio", "POS Desktop");
        // The redirect applies only when the running binary sits exactly in Program
        // Files\NorveRio\POS Desktop. The path compare ignores case and a trailing separator. The
        // --from-updater flag must match exactly (ordinal). A copy installed anywhere else runs
        // directly.
        if (!arguments.Contains("--from-updater", StringComparer.Ordinal) &&
            string.Equals(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), installRoot, StringComparison.OrdinalIgnoreCase))
        {
            // UseShellExecute is false so ArgumentList is honoured, and each argument is forwarded
            // verbatim. The Process object is disposed on return without waiting, which releases
            // the handle but leaves the updater running.
            var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(installRoot, "updater", "LorvoTor.exe")) { UseShellExecute = false };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var updater = System.Diagnostics.Process.Start(startInfo);
            return;
        }

        // Removes every --from-updater occurrence, so later checks only see the remaining
        // arguments.
        arguments = arguments.Where(argument => argument != "--from-updater").ToArray();

        ApplicationConfiguration.Initialize();

        // Config loads first because the log and crash reporter both take their folder from
        // config.UserDataFolder.
        var config = AppConfig.Load();
        AppLog.Initialize(config.UserDataFolder);
        WindowsShell.Initialize(message => AppLog.Warn(message));
        CrashGuard.Install();
        // Disposed at the end of Main, so the primary instance holds the mutex until Run has
        // returned.
        using var instance = SingleInstance.Acquire();
        if (!instance.IsPrimary)
        {
            // A secondary launch always returns here. It shows an error only if no running
            // listener accepted the handover within its 5-second connect window.
            if (!SingleInstance.TryHandOver())
            {
                ShowFatal("NorveRio is already running, but is not responding.");
            }
            return;
        }
        using var crashes = CrashReporter.Start(config.UserDataFolder, ProductIdentity.Slug, AppVersion.Current);
        CrashGuard.Reporter = crashes;
        // Held for the rest of Main, across the whole message loop, with a 10-minute acquire
        // timeout.
        using var processLock = InstallationLock.Acquire(TimeSpan.FromMinutes(10), true);
        var version = AppVersion.Current;
        AppLog.Info($"Starting {ProductIdentity.ProductName} {version} against {config.BrowserWindowUrl}");
        // --skip-update is only logged here; nothing else in this file reads it.
        if (arguments.Contains("--skip-update", StringComparer.Ordinal))
        {
            AppLog.Warn("Emergency --skip-update launch; initial update completion is unchanged.");
        }

        using var splash = new SplashForm(version);
        try
        {
            // The runtime-missing exception shows its own message unchanged, while any other
            // exception is prefixed with a generic "could not start" line.
            Run(config, version, splash, instance, crashes);
        }
        catch (WebViewRuntimeUnavailableException exception)
        {
            splash.Close();
            CrashGuard.ReportStartupFailure(exception);
            ShowFatal(exception.Message);
        }
        catch (Exception exception)
        {
            splash.Close();
            CrashGuard.ReportStartupFailure(exception);
            ShowFatal("NorveRio could not start." + Environment.NewLine + Environment.NewLine + exception.Message);
        }
    }

    /// <summary>
    /// The HttpClient, with a 30-second timeout, is shared by the device auth client. The stopping
    /// token is cancelled when the loop's thread exits and disposed in finally after
    /// Application.Run returns.
    /// </summary>
    private static void Run(AppConfig config, string version, SplashForm splash, SingleInstance instance, CrashReporter crashes)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var stopping = new CancellationTokenSource();

        try
        {
            using var deviceKeys = new WindowsDeviceKeyStore(config.UserDataFolder, "NorveRio.PosDesktop.DeviceIdentity", machineKey: false);

            var electronUserData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "NorveRioSoftwareAS.NorveRioERP_6145rg0gwcz4c", "LocalCache", "Roaming", "norverio-desktop-client");
            // The packaged profile is chosen only if sbDeviceKey_1.bin exists there. Otherwise the
            // roaming AppData norverio-desktop-client folder is used, whether or not it exists.
            var currentElectronProfile = File.Exists(Path.Combine(electronUserData, "sbDeviceKey_1.bin"))
                ? electronUserData
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "norverio-desktop-client");
            // The log callback writes Info when no error is passed and Warn with the error
            // otherwise.
            var migration = new ElectronIdentityMigration(
                deviceKeys,
                config.UserDataFolder,
                currentElectronProfile,
                (message, error) => { if (error is null) AppLog.Info(message); else AppLog.Warn(message, error); });
            // The import runs before the auth coordinator is built.
            migration.TryImport();
            // File.Delete does not throw for a missing file. Only IO and access errors are logged,
            // and any other exception goes up to Main's catch.
            try { File.Delete(Path.Combine(config.UserDataFolder, "sbAuth_1.json")); }
            catch (IOException exception) { AppLog.Warn("Could not remove the obsolete token file", exception); }
            catch (UnauthorizedAccessException exception) { AppLog.Warn("Could not remove the obsolete token file", exception); }

            // Installed before any await, so continuations in createWindow resume on the UI
            // thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Every lambda below captures this variable rather than its value. Until createWindow
            // assigns it, WebViewCore yields null and diagnostics are dropped.
            MainForm? window = null;
            using var auth = new AuthCoordinator(
                config,
                new DeviceAuthClient(http, config.DeviceApiBaseUrl, deviceKeys),
                deviceKeys,
                new WindowAuthHost(() => window?.WebViewCore, config),
                (message, error) => AppLog.Error(message, error),
                (name, attributes) => window?.ReportDiagnostic(name, attributes),
                migration.CancelForIdentityReset);
            // Reads the telemetry session from the current access token and passes its tenant and
            // binding IDs to the crash reporter. With no session, both are passed as null.
            void applyIdentity()
            {
                var session = NorveRio.Pos.Desktop.Diagnostics.TelemetrySession.Read(auth.AccessToken, DateTimeOffset.UtcNow);
                crashes?.SetIdentity(session?.TenantId, session?.BindingId);
            }
            // Migration completion waits for a successful authentication, and every session change
            // re-applies the crash identity.
            auth.Authenticated += migration.CompleteAfterAuthentication; auth.SessionChanged += applyIdentity;

            // Raised from the pipe listener's thread-pool thread, so the restore is marshalled
            // with BeginInvoke. Requests that arrive before the window handle exists are dropped.
            void activate()
            {
                if (window is null || !window.IsHandleCreated)
                {
                    return;
                }
                window.BeginInvoke(new Action(() => window.RestoreAndFocus()));
            }
            instance.ActivationRequested += activate;
            // Listening starts only after the handler is attached.
            instance.StartListening();

            // The splash is the context's first main form, so closing it before the main window
            // exists ends the loop. On ThreadExit the flag is set and the stopping token is
            // cancelled.
            using var context = new ApplicationContext(splash);
            var stoppingStartup = false;
            context.ThreadExit += (_, _) => { stoppingStartup = true; stopping.Cancel(); };

            // Because this is an async void event handler, every exception is caught inside it.
            // After the await, the handler gives up if shutdown began or the splash was disposed
            // meanwhile.
            async void createWindow(object? sender, EventArgs e)
            {
                try
                {
                    var webViewEnvironment = await WebViewEnvironmentFactory.GetOrCreateAsync(config);
                    if (stoppingStartup || splash.IsDisposed)
                    {
                        return;
                    }
                    var factory = new BrowserWindowFactory(
                        webViewEnvironment,
                        new NorverioBridge(auth, deviceKeys, (name, attributes) => window?.ReportDiagnostic(name, attributes), stopping.Token),
                        new NavigationPolicy(config.AppOrigin),
                        version);
                    window = new MainForm(config, factory, auth, splash, version);
                    // Setting MainForm moves loop ownership from the splash to the window: the
                    // loop now ends when the window closes, not the splash.
                    context.MainForm = window;
                    window.Show();
                }
                catch (Exception exception)
                {
                    // Failures after shutdown has begun are ignored instead of being reported.
                    if (stoppingStartup)
                    {
                        return;
                    }
                    CrashGuard.ReportStartupFailure(exception);
                    splash.Hide();
                    ShowFatal(exception is WebViewRuntimeUnavailableException
                        ? exception.Message
                        : "NorveRio could not start." + Environment.NewLine + Environment.NewLine + exception.Message);
                    // Ends Application.Run so Run returns normally; Main's catch blocks are not
                    // reached for this path.
                    context.ExitThread();
                }
            }

            // Window creation begins only once the splash is on screen, so the splash stays
            // visible during WebView environment setup.
            splash.Shown += createWindow;

            Application.Run(context);
        }
        finally
        {
            stopping.Dispose();
        }
    }

    private static void ShowFatal(string message)
    {
        MessageBox.Show(message, "NorveRio POS Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

/// <summary>
/// Keeps one RegisterNavigationLock per CoreWebView2 in a ConditionalWeakTable, so each lock lives
/// as long as its view and does not keep the view alive.
/// </summary>
public static class ShellNavigation
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.Web.WebView2.Core.CoreWebView2, RegisterNavigationLock> Locks = new();

    public static RegisterNavigationLock LockFor(Microsoft.Web.WebView2.Core.CoreWebView2 view) => Locks.GetOrCreateValue(view);

    public static void Navigate(Microsoft.Web.WebView2.Core.CoreWebView2 view, string url)
    {
        // The lock is told the URL before the navigation starts.
        LockFor(view).ShellNavigating(url);
        view.Navigate(url);
    }
}

/// <summary>A second launch hands over to the running instance, which brings its window to the front.</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Null when opening the mutex was denied; that instance counts as secondary.
    /// </summary>
    private readonly Mutex? _mutex;
    private CancellationTokenSource? _listener;

    private SingleInstance(Mutex? mutex, bool isPrimary)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    public bool IsPrimary { get; }

    /// <summary>
    /// Raised on a thread-pool thread by the pipe listener, not on the UI thread.
    /// </summary>
    public event Action? ActivationRequested;

    public static SingleInstance Acquire()
    {
        try
        {
            // With initiallyOwned true, this thread owns the mutex only if it created it. isNew
            // reports that, so an existing mutex gives a non-primary, non-owning instance.
            var mutex = new Mutex(initiallyOwned: true, ProductIdentity.SingleInstanceMutexName, out var isNew);
            return new SingleInstance(mutex, isNew);
        }
        catch (UnauthorizedAccessException)
        {
            // Allow launch and activation handoff rather than blocking the cashier forever.
            return new SingleInstance(null, false);
        }
    }

    /// <summary>
    /// Only the primary listens; the listener task is handed to TaskObservation and cancelled by
    /// Dispose.
    /// </summary>
    public void StartListening()
    {
        if (!IsPrimary)
        {
            return;
        }
        _listener = new CancellationTokenSource();
        TaskObservation.Observe(Task.Run(() => ListenAsync(_listener.Token)), "The single-instance listener");
    }

    public static bool TryHandOver()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", ProductIdentity.SingleInstancePipeName, PipeDirection.Out);
            pipe.Connect(TimeSpan.FromSeconds(5));
            // The primary reads exactly one byte and ignores its value.
            pipe.WriteByte(1);
            pipe.Flush();
            return true;
        }
        catch (Exception exception)
        {
            AppLog.Warn("Could not hand this launch to the running NorveRio instance", exception);
            return false;
        }
    }

    /// <summary>
    /// Cancelling the listener ends its loop. ReleaseMutex throws ApplicationException when the
    /// calling thread does not own the mutex, and that case is swallowed so Dispose still closes
    /// the handle.
    /// </summary>
    public void Dispose()
    {
        _listener?.Cancel();
        _listener?.Dispose();
        if (_mutex is null)
        {
            return;
        }
        try
        {
            // Only the creator owns the mutex. A losing launch disposes without releasing it.
            if (IsPrimary)
            {
                _mutex.ReleaseMutex();
            }
        }
        catch (ApplicationException) { }
        _mutex.Dispose();
    }

    /// <summary>
    /// Each pass creates a single-instance server, so launches are served one at a time and a new
    /// server is created after each activation. Cancellation ends the loop. Other errors are
    /// logged, followed by a one-second pause that cancellation does not interrupt, then a retry.
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(ProductIdentity.SingleInstancePipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                // A fixed one-byte "show" command.
                await server.ReadExactlyAsync(new byte[1], cancellationToken);
                ActivationRequested?.Invoke();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception exception)
            {
                AppLog.Error("Single-instance pipe failed; retrying", exception);
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
            }
        }
    }
}

/// <summary>
/// Text rows stack from IconTop. With the logo, the title starts at 60 + 104 = 164, the version at
/// 194 and the status at 216. Without the logo or version, the title is at 60 and the status at
/// 100. The progress bar is fixed at y = 250.
/// </summary>
public sealed class SplashForm : Form
{
    // 400x300, frameless, always-on-top, centered splash.
    private const int SplashWidth = 400;
    private const int SplashHeight = 300;
    private const int IconSize = 80;
    private const int IconTop = 60;

    private const string StatusText = "Starting...";
    private static readonly Color TitleColor = Color.FromArgb(26, 26, 46);
    private static readonly Color SubtleColor = Color.FromArgb(107, 114, 128);

    private readonly Image? _icon;
    private readonly string _versionText;

    public SplashForm(string versionText)
    {
        _versionText = versionText;
        // May be null; painting then skips the logo and moves the text up.
        _icon = AppAssets.TryLoadLogo();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(SplashWidth, SplashHeight);
        BackColor = Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        ControlBox = false;
        Text = "NorveRio POS";

        // A 4px indeterminate progress bar across the card.
        Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Bounds = new Rectangle(80, 250, 240, 4),
        });
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // WinForms reads CreateParams when the handle is created, so the shadow style applies
            // from the first show.
            parameters.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return parameters;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var width = ClientSize.Width;
        var top = IconTop;

        if (_icon is not null)
        {
            // Centred horizontally: (400 - 80) / 2 = 160.
            graphics.DrawImage(_icon, (width - IconSize) / 2, top, IconSize, IconSize);
            top += 104;
        }

        using var format = new StringFormat { Alignment = StringAlignment.Center };

        // "NorveRio POS", 20px bold, colour #1a1a2e.
        using (var titleFont = new Font("Segoe UI", 20F, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var titleBrush = new SolidBrush(TitleColor))
        {
            graphics.DrawString(ProductIdentity.ProductName, titleFont, titleBrush, new RectangleF(0, top, width, 30), format);
        }

        top += 30;

        using var subtleBrush = new SolidBrush(SubtleColor);

        // An empty version string leaves out its row, leaving a 10-pixel gap instead of 22.
        if (_versionText.Length > 0)
        {
            // Version at 11px, colour #6b7280.
            using var versionFont = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Pixel);
            graphics.DrawString(_versionText, versionFont, subtleBrush, new RectangleF(0, top, width, 18), format);
            top += 22;
        }
        else
        {
            top += 10;
        }

        // "Starting..." at 13px, colour #6b7280.
        using var statusFont = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
        graphics.DrawString(StatusText, statusFont, subtleBrush, new RectangleF(0, top, width, 20), format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form owns the logo image; fonts and brushes are created and disposed on each
            // paint.
            _icon?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Named-pipe client for the external updater; never downloads or signals an app process directly.</summary>
internal static class UpdateClient
{
    private const string PipeName = "LorvoTor-v1";
    /// <summary>
    /// Web defaults make property matching case-insensitive, and snake_case maps names such as
    /// DownloadedBytes to downloaded_bytes.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// The whole exchange is bounded to five seconds, linked to the caller's token, and the connect
    /// is further bounded to 1000 ms. Identification lets the server identify the caller but not
    /// impersonate it. End of stream raises IOException, and a JSON null raises
    /// InvalidDataException.
    /// </summary>
    public static async Task<Updates.UpdateStatus> SendAsync(byte command, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(1000, timeout.Token);
        // The command is one byte: Check asks for a check now and Status polls. The reply is a
        // single JSON line.
        pipe.WriteByte(command);
        using var reader = new StreamReader(pipe);
        var line = await reader.ReadLineAsync(timeout.Token)
            ?? throw new IOException("The update service did not return a status.");
        return System.Text.Json.JsonSerializer.Deserialize<Updates.UpdateStatus>(line, Json)
            ?? throw new InvalidDataException("The update service returned an empty status.");
    }
}

/// <summary>
/// Shown starts a 500 ms timer and sends Check, and each tick then sends Status. The busy flag
/// drops any refresh that overlaps one still in flight, and the timer is disposed when the form
/// closes.
/// </summary>
internal sealed class UpdateForm : Form
{
    private readonly Action restartApp;
    private bool busy;

    private readonly Label message = new()
    {
        Dock = DockStyle.Fill,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
    };
    private readonly ProgressBar progress = new()
    {
        Dock = DockStyle.Fill,
        Style = ProgressBarStyle.Marquee,
    };
    private readonly Button check = new() { Text = "Check again", AutoSize = true };
    private readonly Button restart = new() { Text = "Restart to install", AutoSize = true, Visible = false };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };

    public UpdateForm(Action restartApp)
    {
        this.restartApp = restartApp;
        Text = "NorveRio POS updates";
        ClientSize = new Size(430, 145);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Icon = WindowsShell.WindowIcon;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.Controls.Add(message, 0, 0);
        layout.Controls.Add(progress, 0, 1);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        check.Click += async (_, _) => await RefreshAsync(Updates.UpdateCommands.Check);
        // The dialog closes before the restart callback runs.
        restart.Click += (_, _) =>
        {
            Close();
            restartApp();
        };
        actions.Controls.Add(close);
        actions.Controls.Add(restart);
        actions.Controls.Add(check);
        layout.Controls.Add(actions, 0, 2);
        Controls.Add(layout);

        Shown += async (_, _) => { timer.Start(); await RefreshAsync(Updates.UpdateCommands.Check); };
        timer.Tick += async (_, _) => await RefreshAsync(Updates.UpdateCommands.Status);
        FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Check first resets the dialog to a marquee with restart hidden. The form may close during
    /// the request, so IsDisposed is tested again afterwards. Only the listed exception types
    /// become an on-screen message; others escape to the event handler.
    /// </summary>
    private async Task RefreshAsync(byte command)
    {
        if (busy || IsDisposed)
        {
            return;
        }
        busy = true;
        if (command == Updates.UpdateCommands.Check)
        {
            message.Text = "Checking for updates…";
            progress.Style = ProgressBarStyle.Marquee;
            progress.Visible = true;
            restart.Visible = false;
        }
        try
        {
            var status = await UpdateClient.SendAsync(command);
            if (!IsDisposed)
            {
                ShowStatus(status);
            }
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            if (IsDisposed)
            {
                return;
            }
            message.Text = "Could not contact the update service. " + exception.Message;
            progress.Visible = false;
            restart.Visible = false;
            // Re-enabled so the user can retry after any contact failure.
            check.Enabled = true;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// The restart button shows only for ready. Progress is visible and Check disabled during
    /// checking, downloading and verifying. Any unknown state reads as idle.
    /// </summary>
    private void ShowStatus(Updates.UpdateStatus status)
    {
        restart.Visible = status.State == "ready";
        progress.Visible = status.State is "checking" or "downloading" or "verifying";
        check.Enabled = status.State is not ("checking" or "downloading" or "verifying");
        // A bar that fills only while downloading with a known total; otherwise it stays a
        // marquee.
        progress.Style = status.State == "downloading" && status.TotalBytes > 0
            ? ProgressBarStyle.Continuous
            : ProgressBarStyle.Marquee;
        if (progress.Style == ProgressBarStyle.Continuous)
        {
            // For 2,500,000 of 10,000,000 bytes the bar shows 25; the clamp keeps an overshoot at
            // 100.
            progress.Value = (int)Math.Clamp(status.DownloadedBytes * 100 / status.TotalBytes, 0, 100);
        }
        message.Text = status.State switch
        {
            "checking" => "Checking for updates…",
            "downloading" => $"Downloading NorveRio POS {status.Version}… {status.DownloadedBytes * 100 / Math.Max(1, status.TotalBytes)}%",
            "verifying" => "Verifying NorveRio POS " + status.Version + "…",
            "ready" => "NorveRio POS " + status.Version + " is ready. Restart to install it.",
            "up_to_date" => "NorveRio POS is up to date.",
            "failed" => "Update check failed. " + status.Error,
            _ => "Update service is idle.",
        };
    }
}

/// <summary>Startup callers can distinguish a runtime problem from an unrelated UI fault.</summary>
public sealed class WebViewRuntimeUnavailableException : Exception
{
    /// <summary>
    /// Keeps the underlying error as InnerException while Message stays the text Main and
    /// createWindow show to the user.
    /// </summary>
    public WebViewRuntimeUnavailableException(string message, Exception inner) : base(message, inner) { }
    public WebViewRuntimeUnavailableException(string message) : base(message) { }
}
