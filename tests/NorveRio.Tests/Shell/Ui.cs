/*
 * Runs each async UI test on one background STA thread that has a WinForms synchronization
 * context, pumping messages until the test's task ends or 60 seconds pass. Any failure is then
 * rethrown on the caller's thread. The remaining helpers build shell pieces against the stub
 * servers. These are a config with a fresh user-data folder, an AuthCoordinator, and either a
 * shown main window with its splash or a bare WebView2 set up through BrowserWindowFactory.
 * RecordingHost logs what the coordinator asks of its host.
 */
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorveRio.DeviceAuth;
using NorveRio.Pos.Desktop.Bridge;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Auth;
using NorveRio.StubServers;

namespace NorveRio.Tests.Shell;

/// <summary>
/// Runs tests on one UI thread with a WinForms message loop, as the shell runs; Mono's WinForms
/// keeps to the thread it started on.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// The UI thread takes these actions in order, and Run adds one per test, so tests never
    /// overlap.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            // This is set before any test runs, so awaits inside tests resume on this same thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var item in Work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Func<Task> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            // Starting the test here keeps its synchronous part and all its continuations on the
            // UI thread.
            var work = test();
            var watch = Stopwatch.StartNew();
            while (!work.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                // DoEvents dispatches posted continuations and WebView2 messages. Without it the
                // task could not finish, because this thread is busy in the loop.
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // A faulted task yields its innermost exception, a completed one without an exception
            // leaves failure null, and a timeout yields TimeoutException.
            failure = work.IsCompleted ? work.Exception?.GetBaseException() : new TimeoutException("The UI test did not finish.");
            done.Set();
        });
        done.Wait();
        // Capture keeps the original stack trace when the failure is rethrown outside the UI
        // thread.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public static async Task Until(Func<bool> condition, double seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The clock is checked only after the condition fails, so a condition already true
            // returns at once. The delay yields so the UI thread keeps processing events.
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(10);
        }
    }

    public static AuthCoordinator Coordinator(AppConfig config, IDeviceKeyStore keys, IAuthHost host) =>
        new(config, new DeviceAuthClient(new HttpClient(), config.DeviceApiBaseUrl, keys), keys, host);

    /// <summary>The main window as Program joins it with its sign-in, window factory and splash, shown.</summary>
    public static async Task<(MainForm Window, AuthCoordinator Auth, SplashForm Splash)> ShowMainWindowAsync(AppConfig config, IDeviceKeyStore keys)
    {
        MainForm? window = null;
        // The lambda captures window before it is assigned, so the host reads WebViewCore lazily
        // and gets null until the window exists.
        var auth = Coordinator(config, keys, new WindowAuthHost(() => window?.WebViewCore, config));
        var factory = new BrowserWindowFactory(await WebViewEnvironmentFactory.GetOrCreateAsync(config),
            new NorverioBridge(auth, keys), new NavigationPolicy(config.AppOrigin), "1.2.3");
        var splash = new SplashForm("1.2.3");
        splash.Show();
        window = new MainForm(config, factory, auth, splash, "1.2.3");
        window.Show();
        return (window, auth, splash);
    }

    public static AppConfig Config(StubServer server) =>
        new(server.BaseUrl + "/", server.DeviceApi()) { UserDataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) };

    /// <summary>The shell navigates the view; completes with the navigation's HTTP status.</summary>
    public static Task<int> NavigateAsync(CoreWebView2 view, string url)
    {
        var done = new TaskCompletionSource<int>();
        // The handler detaches itself on the first completion, so later navigations leave the task
        // alone. It is attached before Navigate so the event cannot be missed.
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) { view.NavigationCompleted -= Completed; done.TrySetResult(e.HttpStatusCode); }
        view.NavigationCompleted += Completed;
        ShellNavigation.Navigate(view, url);
        return done.Task;
    }
}

/// <summary>A view set up by the shell's window factory against the stand-in servers, with an unenrolled device key.</summary>
internal sealed class AttachedView : IDisposable
{
    private AttachedView(AppConfig config, WindowsDeviceKeyStore keys, AuthCoordinator auth, WebView2 control)
    {
        Config = config; Keys = keys; Auth = auth; Control = control;
    }

    public AppConfig Config { get; }
    public WindowsDeviceKeyStore Keys { get; }
    public AuthCoordinator Auth { get; }
    public WebView2 Control { get; }
    public CoreWebView2 View => Control.CoreWebView2!;

    public static async Task<AttachedView> StartAsync(StubServer server, Action<string, Dictionary<string, string?>>? diagnostic = null)
    {
        var keys = DeviceKeys.Create();
        var config = Ui.Config(server);
        var auth = Ui.Coordinator(config, keys, new RecordingHost());
        // Uses a default environment instead of the shell's shared one and passes the optional
        // diagnostic callback to the bridge.
        var factory = new BrowserWindowFactory(await CoreWebView2Environment.CreateAsync(), new NorverioBridge(auth, keys, diagnostic),
            new NavigationPolicy(config.AppOrigin), "1.2.3");
        var control = new WebView2();
        await factory.InitializeAsync(control);
        return new AttachedView(config, keys, auth, control);
    }

    public void Dispose()
    {
        Control.Dispose();
        Auth.Dispose();
        Keys.Dispose();
    }
}

/// <summary>The auth host's side as AuthCoordinator sees it: where it navigated, which tokens it synced.</summary>
internal sealed class RecordingHost : IAuthHost
{
    public List<string> Navigations { get; } = [];
    public List<string?> Tokens { get; } = [];

    /// <summary>
    /// Locking on the instance keeps list additions consistent if the coordinator calls from
    /// several threads.
    /// </summary>
    public Task NavigateAsync(string url) { lock (this) Navigations.Add(url); return Task.CompletedTask; }
    public Task SyncAccessTokenAsync(string? accessToken) { lock (this) Tokens.Add(accessToken); return Task.CompletedTask; }
}
