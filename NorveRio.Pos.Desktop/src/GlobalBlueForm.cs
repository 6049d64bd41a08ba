using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorveRio.Pos.Desktop.Bridge;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// The window Global Blue's page runs in, shown over the register window that opened it.
///
/// It is confined to Global Blue: it has no bridge, no host objects, no downloads, no new windows and no
/// permissions beyond the camera for Global Blue's own pages.
/// </summary>
public sealed class GlobalBlueForm : Form
{
    // How long the register's navigation lock is still held after the window has closed.
    private static readonly TimeSpan LockGracePeriod = TimeSpan.FromSeconds(3);

    // How long WebView2 may take to start up for this window.
    private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Disabled while this window is shown and re-enabled in OnFormClosed.
    /// </summary>
    private readonly Form _owner;
    private readonly RegisterNavigationLock _openerLock;

    private GlobalBlueForm(Form owner, RegisterNavigationLock openerLock)
    {
        _owner = owner;
        _openerLock = openerLock;

        Text = "Global Blue";
        ClientSize = new Size(1024, 800);

        // Placed by ShowOver over the window it serves.
        StartPosition = FormStartPosition.Manual;
        Icon = WindowsShell.WindowIcon;
        // No taskbar button; the window is only reached over its owner.
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;

        WebView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(WebView);
    }

    public WebView2 WebView { get; }

    public static async Task<GlobalBlueForm> CreateAsync(
        CoreWebView2Environment environment,
        Form owner,
        RegisterNavigationLock openerLock)
    {
        var form = new GlobalBlueForm(owner, openerLock);
        try
        {
            // A bounded wait, so a hanging initialisation ends up on the caller's failure path.
            await form.WebView.EnsureCoreWebView2Async(environment).WaitAsync(InitializationTimeout);
            // Locked before the caller binds the page to this view, so no page content runs
            // unlocked.
            form.Lock(form.WebView.CoreWebView2);
            return form;
        }
        catch
        {
            form.Dispose();
            throw;
        }
    }

    private void Lock(CoreWebView2 view)
    {
        var settings = view.Settings;
        // With messages and host objects off, the page has no way to reach the register's bridge.
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;

        // Checked before the navigation happens, so a page that tries to leave is stopped where it starts.
        view.NavigationStarting += (_, e) =>
        {
            if (GlobalBluePopup.MayNavigateTo(e.Uri))
            {
                return;
            }

            AppLog.Warn($"Blocked Global Blue's window from leaving Global Blue for '{e.Uri}'");
            e.Cancel = true;
        };

        // A second look, anchored on where the document actually got to.
        view.SourceChanged += (_, _) => CloseIfOffGlobalBlue(view);

        // Checked again when content starts to load.
        view.ContentLoading += (_, _) => CloseIfOffGlobalBlue(view);

        // Windows of its own are refused, not adopted.
        view.NewWindowRequested += (_, e) =>
        {
            AppLog.Warn($"Blocked a window from Global Blue's window for '{e.Uri}'");
            // Handled with no NewWindow set, so nothing opens.
            e.Handled = true;
        };

        // Only the camera, and only where GlobalBluePopup.MayUseCamera allows it; everything else is refused.
        view.PermissionRequested += (_, e) =>
        {
            var cameraForGlobalBlue = e.PermissionKind == CoreWebView2PermissionKind.Camera
                && GlobalBluePopup.MayUseCamera(e.Uri, view.Source);
            e.State = cameraForGlobalBlue ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            // Not kept in the profile, so every request is decided afresh.
            e.SavesInProfile = false;
            if (!cameraForGlobalBlue)
            {
                AppLog.Warn($"Denied '{e.PermissionKind}' to '{e.Uri}' in Global Blue's window");
            }
        };

        view.ScreenCaptureStarting += (_, e) => e.Cancel = true;

        view.SaveAsUIShowing += (_, e) => e.Cancel = true;

        // A scheme handled outside WebView2 would launch whatever the operating system has it mapped to.
        view.LaunchingExternalUriScheme += (_, e) =>
        {
            AppLog.Warn($"Blocked Global Blue's window from launching '{e.Uri}'");
            e.Cancel = true;
        };

        view.DownloadStarting += (_, e) =>
        {
            AppLog.Warn($"Blocked a download from Global Blue's window: '{e.DownloadOperation.Uri}'");
            e.Cancel = true;
            // Handled also keeps WebView2's own download UI from showing.
            e.Handled = true;
        };

        // The page calling window.close(). Posted rather than done in place.
        view.WindowCloseRequested += (_, _) => CloseLater();

        // A crashed page must not leave the register disabled behind an empty window.
        view.ProcessFailed += (_, e) =>
        {
            // Only process exits close the window. Other failure kinds leave it open.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited
                && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                return;
            }

            AppLog.Warn($"Global Blue's window failed ({e.ProcessFailedKind}), closing it");
            CloseLater();
        };
    }

    /// <summary>
    /// Keeps the register's own web app out of this window: frames may not load it, and requests to its
    /// origin are answered with 403.
    /// </summary>
    public void BlockWebapp(NavigationPolicy navigation, CoreWebView2Environment environment)
    {
        var view = WebView.CoreWebView2;

        view.FrameNavigationStarting += (_, e) =>
        {
            if (!navigation.IsInternal(e.Uri))
            {
                return;
            }

            AppLog.Warn($"Blocked a frame in Global Blue's window from loading '{e.Uri}'");
            e.Cancel = true;
        };

        // Matches every URL under the register app's origin, from any context or source.
        view.AddWebResourceRequestedFilter(
            $"{navigation.AppOrigin}/*",
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        view.WebResourceRequested += (_, e) =>
        {
            AppLog.Warn($"Blocked '{e.Request.Uri}' in Global Blue's window");
            // The response is an empty 403 with no headers.
            e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };
    }

    private void CloseLater()
    {
        // The window may already be gone by the time a close request lands.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        // Posted, so Close does not run inside a WebView2 event handler.
        BeginInvoke(Close);
    }

    private void CloseIfOffGlobalBlue(CoreWebView2 view)
    {
        // Goes by the view's current Source, not by the event's URI.
        if (GlobalBluePopup.MayNavigateTo(view.Source))
        {
            return;
        }

        AppLog.Error($"Global Blue's window reached '{view.Source}', closing it");
        CloseLater();
    }

    /// <summary>
    /// Centres the window over its owner and shows it without a modal loop; the owner is disabled while
    /// the window is open.
    /// </summary>
    public void ShowOver()
    {
        // For an owner at x 100 that is 1400 wide, with this window 1040 wide, the left edge is
        // 100 + 180 = 280. If the owner is narrower, Max(0) aligns the window to its left edge.
        Location = new Point(
            _owner.Left + Math.Max(0, (_owner.Width - Width) / 2),
            _owner.Top + Math.Max(0, (_owner.Height - Height) / 2));

        // The owner is disabled before Show, so the register cannot be used while this window is
        // up.
        _owner.Enabled = false;
        Show(_owner);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);

        // Marked closed at once, so a new Global Blue window may open. The lock itself is only
        // released after the grace period.
        _openerLock.PopupClosed();

        // The owner may itself be going away, in which case it is left alone.
        if (_owner.IsDisposed || _owner.Disposing || !_owner.IsHandleCreated)
        {
            // With the owner going away, the lock is released at once, without the grace period.
            _openerLock.Release();
            return;
        }

        _owner.Enabled = true;

        // Re-enabling the owner does not make it active again on its own.
        _owner.Activate();

        // Not awaited; a failure is logged by Observe.
        TaskObservation.Observe(ReleaseOpenerLockAsync(), "Releasing the register's navigation lock");
    }

    private async Task ReleaseOpenerLockAsync()
    {
        try
        {
            await Task.Delay(LockGracePeriod);
        }
        finally
        {
            _openerLock.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            WebView.Dispose();
        }

        base.Dispose(disposing);
    }
}
