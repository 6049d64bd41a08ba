/*
 * Hosts the point-of-sale web app in a WebView2 control inside a window that stays transparent
 * until the first navigation completes or startup has something to show. Startup runs once from
 * OnShown. It builds telemetry, initializes the browser through the window factory, wires
 * page-load watching and power events, then asks the auth coordinator where to navigate, possibly
 * waiting behind a connecting notice. Page-load steps from PageLoadRecovery decide whether the
 * browser or an unavailable overlay is shown, and whether a delayed reload is scheduled. An update
 * banner is rechecked by a timer, on activation and after resume. Most of these paths stop once
 * the shared _closing token is cancelled.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace NorveRio.Pos.Desktop;

public sealed class MainForm : Form
{
	private readonly AppConfig _config;
	private readonly BrowserWindowFactory _windows;
	private readonly Auth.AuthCoordinator _auth;
	private readonly SplashForm _splash;
	private readonly string _version;
	/// <summary>
	/// Cancelled when the form starts closing or a local-data reset begins; startup, reload,
	/// navigation and reminder paths check it and then do nothing.
	/// </summary>
	private readonly CancellationTokenSource _closing = new();
	private Diagnostics.ShellTelemetry? _telemetry;
	private Bridge.WebViewBridgeChannel? _bridge;
	/// <summary>
	/// Set by RevealWindow the first time the window is shown, so the reveal work runs once and
	/// activation rechecks only start after that.
	/// </summary>
	private bool _shownOnce;
	private Label? _connectionNotice;
	/// <summary>
	/// Every IsDue and Dismiss call passes the current local date, so the reminder is judged in
	/// whole days.
	/// </summary>
	private readonly UpdateReminder _updateReminder = new(DateOnly.FromDateTime(DateTime.Now));
	/// <summary>
	/// Started only in RevealWindow, so the reminder is rechecked every 60 seconds after the window
	/// is visible.
	/// </summary>
	private readonly System.Windows.Forms.Timer _updateReminderTimer = new() { Interval = 60_000 };
	private readonly TableLayoutPanel _updateNotice = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, RowCount = 1, Padding = new Padding(8), BackColor = SystemColors.Info, Visible = false };
	/// <summary>
	/// Guards against overlapping status requests when a timer tick, an activation and a resume
	/// arrive close together.
	/// </summary>
	private bool _checkingUpdateReminder;
	private readonly Label _pageUnavailableText = new() { AutoSize = true, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter };
	/// <summary>
	/// The two 50% rows above and below centre the message row and the Retry row vertically.
	/// </summary>
	private readonly TableLayoutPanel _pageUnavailable = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = SystemColors.Window, Visible = false };
	private readonly PageLoadRecovery _pageLoad;
	/// <summary>
	/// Linked to _closing, so closing the form also cancels a pending reload; it is only replaced
	/// through CancelScheduledReload.
	/// </summary>
	private CancellationTokenSource? _scheduledReload;

	public WebView2 WebView { get; } = new() { Dock = DockStyle.Fill };
	public CoreWebView2 WebViewCore => WebView.CoreWebView2;

	public MainForm(AppConfig config, BrowserWindowFactory windows, Auth.AuthCoordinator auth, SplashForm splash, string version)
	{
		_config = config;
		_windows = windows;
		_auth = auth;
		_splash = splash;
		_version = version;
		_pageLoad = new PageLoadRecovery(windows.Navigation);
		Text = "NorveRio POS";
		ClientSize = new Size(1920, 950);
		StartPosition = FormStartPosition.CenterScreen;
		Icon = WindowsShell.WindowIcon;
		// Keeps the window invisible behind the splash until RevealWindow sets Opacity to 1.
		Opacity = 0;
		Controls.Add(WebView);
		Controls.Add(BuildMenu());

		_updateNotice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		_updateNotice.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_updateNotice.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_updateNotice.Controls.Add(new Label { Text = "An update is ready. Restart when convenient.", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.InfoText }, 0, 0);
		var restart = new Button { Text = "Restart and update", AutoSize = true };
		restart.Click += (_, _) => RestartForUpdate();
		_updateNotice.Controls.Add(restart, 1, 0);
		var dismiss = new Button { Text = "Dismiss", AutoSize = true };
		dismiss.Click += (_, _) =>
		{
			_updateReminder.Dismiss(DateOnly.FromDateTime(DateTime.Now));
			_updateNotice.Visible = false;
		};
		_updateNotice.Controls.Add(dismiss, 2, 0);
		Controls.Add(_updateNotice);
		// This leaves the WebView at index 0, the banner at 1 and the menu at 2. WinForms docks
		// from the highest index down, so the menu takes the top edge, the banner sits under it
		// and the browser fills the rest.
		Controls.SetChildIndex(_updateNotice, 1);
		// A Tick handler cannot await, so the task is passed to TaskObservation.Observe with a
		// description instead of being dropped.
		_updateReminderTimer.Tick += (_, _) => TaskObservation.Observe(RefreshUpdateReminderAsync(), "Checking the update reminder");

		_pageUnavailable.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		_pageUnavailable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_pageUnavailable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_pageUnavailable.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
		_pageUnavailable.Controls.Add(_pageUnavailableText, 0, 1);
		var retry = new Button { Text = "Retry", AutoSize = true, Anchor = AnchorStyles.None, Margin = new Padding(16) };
		retry.Click += (_, _) =>
		{
			// PageLoadRecovery is told of the manual retry before ReloadFailedPage starts the new
			// navigation.
			_pageLoad.Retry();
			ReloadFailedPage();
		};
		_pageUnavailable.Controls.Add(retry, 0, 2);
		Controls.Add(_pageUnavailable);
	}

	/// <summary>
	/// Before BootAsync creates _telemetry, the null-conditional call drops the report.
	/// </summary>
	public void ReportDiagnostic(string name, Dictionary<string, string> attributes)
		=> _telemetry?.Reporter.Report(name, "INFO", name, null, attributes);

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		CrashGuard.TellOperatorWith(message => OperatorNotice.Show(this, message));
		// Startup begins only after the form is shown. OnShown cannot await, so the boot task is
		// observed instead.
		TaskObservation.Observe(BootSafelyAsync(), "Starting the NorveRio window");
	}

	private async Task BootSafelyAsync()
	{
		try { await BootAsync(); }
		catch (Exception ex)
		{
			// A failure raised after closing began is ignored, so no error box appears over a
			// window that is going away.
			if (_closing.IsCancellationRequested) return;
			CrashGuard.ReportStartupFailure(ex);
			// The window is revealed and the splash closed first, so the error box is not owned by
			// a transparent window.
			RevealWindow();
			System.Windows.Forms.MessageBox.Show(this, $"NorveRio could not start.{Environment.NewLine}{Environment.NewLine}{ex.Message}",
				"NorveRio POS Desktop", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			Close();
		}
	}

	private async Task BootAsync()
	{
		_telemetry = new Diagnostics.ShellTelemetry(_config, _version, _windows.BrowserVersion, _auth);
		// The handlers below use WebView.CoreWebView2, so they are attached only after this
		// initialization returns.
		_bridge = await _windows.InitializeAsync(WebView);
		WebView.CoreWebView2.ProcessFailed += (_, e) => _telemetry.Reporter.Report("pos.webview.failed", "ERROR", "WebView2 process failed", null,
			new Dictionary<string,string> { ["process_failed_kind"] = e.ProcessFailedKind.ToString() });
		// Only the first completed navigation matters here; OnFirstNavigationCompleted returns
		// early once _shownOnce is set.
		WebView.CoreWebView2.NavigationCompleted += OnFirstNavigationCompleted;
		WatchForUnavailablePages(WebView.CoreWebView2);
		// SystemEvents is static, so this handler is removed again in OnFormClosing.
		SystemEvents.PowerModeChanged += OnPowerModeChanged;
		await AuthenticateStartupAsync();
	}

	private async Task AuthenticateStartupAsync()
	{
		var destination = await _auth.RunStartupAsync();
		if (_closing.IsCancellationRequested) return;
		// Retry means authentication did not finish. The window is shown with a notice while the
		// coordinator keeps retrying.
		if (destination == Auth.StartupDestination.Retry)
		{
			RevealWindow();
			WebView.Visible = false;
			// Created on first need and reused, and only added if it is not already among the
			// controls.
			_connectionNotice ??= new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
				Text = "Connecting to NorveRio…\nAuthentication will retry automatically." };
			if (!Controls.Contains(_connectionNotice)) Controls.Add(_connectionNotice);
			_connectionNotice.BringToFront();
			// Cancellation through _closing ends startup without navigating.
			try { destination = await _auth.WaitForStartupAsync(_closing.Token); }
			catch (OperationCanceledException) { return; }
		}
		if (_closing.IsCancellationRequested) return;
		if (_connectionNotice is not null) Controls.Remove(_connectionNotice);
		WebView.Visible = true;
		// For example, DeviceOnboarding navigates to AppUrl("/device_onboarding"), while every
		// other destination navigates to AppUrl("").
		await NavigateAsync(DestinationUrl(destination));
	}

	public void RestoreAndFocus()
	{
		// A minimized window comes back maximized rather than at normal size; other states are
		// left unchanged.
		if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
		Activate();
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		// Activations before the first reveal are skipped; each later one rechecks auth freshness
		// and the update reminder.
		if (_shownOnce)
		{
			_auth.RecheckFreshness();
			TaskObservation.Observe(RefreshUpdateReminderAsync(), "Checking the update reminder");
		}
	}

	protected override async void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		// Cancelling first stops pending reloads, reminder checks and startup waits before
		// telemetry is disposed.
		_closing.Cancel();
		_updateReminderTimer.Dispose();
		SystemEvents.PowerModeChanged -= OnPowerModeChanged;
		try
		{
			if (_telemetry is not null) await _telemetry.DisposeAsync();
		}
		catch (Exception ex) { AppLog.ErrorLocalOnly("Failed to stop POS telemetry", ex); }
	}

	/// <summary>
	/// Every destination except DeviceOnboarding maps to the app root.
	/// </summary>
	private static string DestinationPath(Auth.StartupDestination destination) =>
		destination switch
		{
			Auth.StartupDestination.DeviceOnboarding => "/device_onboarding",
			_ => ""
		};

	private string DestinationUrl(Auth.StartupDestination destination) =>
		_config.AppUrl(DestinationPath(destination));

	private Task NavigateAsync(string url)
	{
		// After closing or a reset begins, navigation requests are dropped. The navigation itself
		// is started without awaiting.
		if (_closing.IsCancellationRequested) return Task.CompletedTask;
		AppLog.Info("Navigating to " + url);
		ShellNavigation.Navigate(WebView.CoreWebView2, url);
		return Task.CompletedTask;
	}
	private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
	{
		if (e.Mode == PowerModes.Suspend) _auth.Suspend();
		if (e.Mode == PowerModes.Resume)
		{
			_auth.Resume();
			_telemetry?.Reporter.RequestHeartbeat();
			// After suspend, WebView2 may already be rebuilding or the window may not
			// be at the top of the message queue. Never ask a restored window for
			// services or rendering state synchronously.
			try
			{
				// BeginInvoke needs a window handle. The filter swallows InvalidOperationException
				// only when the form is already closing, because the handle can go away between
				// the check and the call.
				if (!_closing.IsCancellationRequested && IsHandleCreated)
					BeginInvoke(new Action(() => TaskObservation.Observe(RefreshUpdateReminderAsync(), "Checking the update reminder")));
			}
			catch (InvalidOperationException) when (_closing.IsCancellationRequested) {
			}
		}
	}

	private void OnFirstNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
	{
		if (_shownOnce) return;
		RevealWindow();
	}

	private void WatchForUnavailablePages(CoreWebView2 webView)
	{
		// Navigations already cancelled by another handler are not tracked.
		webView.NavigationStarting += (_, e) => {
			if (!e.Cancel)
				_pageLoad.NavigationStarting(e.NavigationId, e.Uri);
		};
		webView.WebResourceResponseReceived += (_, e) => {
			// Only responses arriving while PageLoadRecovery waits for one are forwarded; other
			// resource responses are ignored.
			if (_pageLoad.AwaitsResponse)
				ApplyPageLoad(_pageLoad.ResponseReceived(e.Request.Uri, e.Request.Method));
		};
		// A cancelled navigation is flagged so PageLoadRecovery can treat it differently from a
		// failed one.
		webView.NavigationCompleted += (_, e) =>
			ApplyPageLoad(_pageLoad.NavigationCompleted(e.NavigationId, e.HttpStatusCode,
				e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled));
	}

	private void ApplyPageLoad(PageLoadStep step)
	{
		if (_closing.IsCancellationRequested) return;
		switch (step.Outcome)
		{
		case PageLoadOutcome.Loaded:
			// Any good load also cancels a reload that is still pending.
			CancelScheduledReload();
			// Loaded steps arrive for every good load; the overlay is only swapped back when it
			// was showing.
			if (!_pageUnavailable.Visible) break;
			_pageUnavailable.Visible = false;
			WebView.Visible = true;
			AppLog.Info("The webapp is back");
			break;
		case PageLoadOutcome.Failed:
			WebView.Visible = false;
			_pageUnavailable.Visible = true;
			_pageUnavailable.BringToFront();
			CancelScheduledReload();
			// With ReloadIn set, the page reloads automatically after that wait, which is logged
			// as for example "2.5 s". Without it, the overlay waits for the Retry button.
			if (step.ReloadIn is { } wait) {
				AppLog.Warn($"'{step.FailedUrl}' is unavailable; loading it again in {wait.TotalSeconds:0.0} s");
				_pageUnavailableText.Text = "NorveRio is not responding.\nTrying again in a moment…";
				// Any earlier schedule was cancelled just above, so at most one delayed reload is
				// pending.
				_scheduledReload = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
				TaskObservation.Observe(ReloadAfterAsync(wait, _scheduledReload.Token), "Reloading an unavailable page");
			} else {
				AppLog.Warn("'" + step.FailedUrl + "' is still unavailable; waiting for Retry");
				_pageUnavailableText.Text = "NorveRio is still not responding.\nCheck the internet connection, then press Retry.";
			}
			break;
		}
	}

	private async Task ReloadAfterAsync(TimeSpan wait, CancellationToken cancel)
	{
		// Cancellation means a later load step, a manual retry or closing took over, so nothing is
		// reloaded.
		try { await Task.Delay(wait, cancel); }
		catch (OperationCanceledException) { return; }
		ReloadFailedPage();
	}

	private void CancelScheduledReload()
	{
		_scheduledReload?.Cancel();
		_scheduledReload?.Dispose();
		_scheduledReload = null;
	}

	private void ReloadFailedPage()
	{
		CancelScheduledReload();
		// Without a recorded failed URL there is nothing to reload, and the overlay text is left
		// as it is.
		if (_pageLoad.FailedUrl is not { } url) return;
		_pageUnavailableText.Text = "Connecting to NorveRio…";
		// NavigateAsync returns an already-completed task, so it is not awaited.
		NavigateAsync(url);
	}

	private void RevealWindow()
	{
		if (_shownOnce) return;
		_shownOnce = true;
		// The reminder timer, maximizing and closing the splash all happen once, on the first
		// reveal only.
		_updateReminderTimer.Start();
		WindowState = FormWindowState.Maximized;
		Opacity = 1;
		Activate();
		_splash.Close();
		_splash.Dispose();
	}

	private MenuStrip BuildMenu()
	{
		var file = new ToolStripMenuItem("&File");
		file.DropDownItems.Add(new ToolStripMenuItem("Check for updates...", null, (_, _) => ShowUpdates()));
		file.DropDownItems.Add(new ToolStripSeparator());
		file.DropDownItems.Add(new ToolStripMenuItem("Reset local data...", null, (_, _) => ResetLocalData()));
		file.DropDownItems.Add(new ToolStripSeparator());
		file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (_, _) => Close()));

		var help = new ToolStripMenuItem("&Help");
		help.DropDownItems.Add(new ToolStripMenuItem("Open log folder", null, (_, _) => OperatorNotice.RevealLog()));
		help.DropDownItems.Add(new ToolStripSeparator());
		help.DropDownItems.Add(new ToolStripMenuItem("About NorveRio POS", null, (_, _) => ShowAbout()));
		var menu = new MenuStrip();
		menu.Items.Add(file);
		menu.Items.Add(help);
		return menu;
	}
	private void ShowAbout()
	{
		using var dialog = new AboutForm(_version);
		dialog.ShowDialog(this);
	}

	private void ShowUpdates()
	{
		// The dialog gets RestartForUpdate so it can trigger the same updater launch as the banner
		// button.
		using var dialog = new UpdateForm(RestartForUpdate);
		dialog.ShowDialog(this);
	}

	private async Task RefreshUpdateReminderAsync()
	{
		// When the reminder is not due, the banner is hidden without asking the updater for its
		// status.
		if (_closing.IsCancellationRequested || _checkingUpdateReminder) return;
		if (!_updateReminder.IsDue(DateOnly.FromDateTime(DateTime.Now))) {
			_updateNotice.Visible = false;
			return;
		}
		_checkingUpdateReminder = true;
		try
		{
			var status = await UpdateClient.SendAsync(Updates.UpdateCommands.Status);
			// IsDue is checked again after the await, because Dismiss may have been pressed while
			// the status request was running.
			if (!_closing.IsCancellationRequested)
				_updateNotice.Visible = status.State == "ready" && !string.IsNullOrWhiteSpace(status.Version)
					&& _updateReminder.IsDue(DateOnly.FromDateTime(DateTime.Now));
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
		{
			// No background task or log entry here: the next activation retries
			// and the Updates window remains the place that shows the full
			// distinction between normal messages and the offline state.
			if (!_closing.IsCancellationRequested) _updateNotice.Visible = false;
		}
		finally { _checkingUpdateReminder = false; }
	}

	private void RestartForUpdate()
	{
		var updater = Path.Combine(AppContext.BaseDirectory, "updater", "LorvoTor.exe");
		try
		{
			// The updater receives this process id, and the form closes only after the process has
			// started; a null start becomes an IOException shown in the error box.
			using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater)
			{
				UseShellExecute = false,
				ArgumentList = { "--wait-for-app-exit", Environment.ProcessId.ToString() },
			}) ?? throw new IOException("Could not start the updater.");
			Close();
		}
		catch (Exception ex)
		{
			System.Windows.Forms.MessageBox.Show(this, "Could not restart for the update. " + ex.Message, "NorveRio POS updates",
				System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
		}
	}

	private async void ResetLocalData()
	{
		if (System.Windows.Forms.MessageBox.Show(this,
				"This will sign you out and clear all local data. The app will restart.",
				"Reset local data", System.Windows.Forms.MessageBoxButtons.OKCancel,
				System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2)
			!= System.Windows.Forms.DialogResult.OK) return;
		// Cancelling first makes navigation, reload and reminder paths stop while sign-out and
		// browser-data clearing run.
		_closing.Cancel();
		try
		{
			await _auth.LogOutAsync();
			if (WebView.CoreWebView2 is not null)
				await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
		}
		catch (Exception ex) { AppLog.Error("Failed to reset local data", ex); }
		// The app restarts even if sign-out or clearing failed, since that error is only logged.
		System.Windows.Forms.Application.Restart();
	}
}
