using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NorveRio.Pos.Desktop.Bridge;
using NorveRio.Pos.Desktop.Platform;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// Turns a WebView2 control into a managed one: the native bridge and the navigation policy are attached,
/// and "open a window" requests become real windows instead of a dangling control.
/// </summary>
public sealed class BrowserWindowFactory
{
    private readonly CoreWebView2Environment _environment;
    private readonly NorverioBridge _bridge;
    private readonly NavigationPolicy _navigation;
    private readonly string _version;

    public BrowserWindowFactory(
        CoreWebView2Environment environment,
        NorverioBridge bridge,
        NavigationPolicy navigation,
        string version)
    {
        _environment = environment;
        _bridge = bridge;
        _navigation = navigation;
        _version = version;
    }

    public string BrowserVersion => _environment.BrowserVersionString;

    public NavigationPolicy Navigation => _navigation;

    public async Task<WebViewBridgeChannel> InitializeAsync(WebView2 control)
    {
        // Every control uses the same environment, including child and Global Blue windows.
        await control.EnsureCoreWebView2Async(_environment);

        var webView = control.CoreWebView2;
        var channel = await WebViewBridgeChannel.AttachAsync(webView, _bridge, _navigation, _version);
        // Ties the channel's lifetime to the control's.
        control.Disposed += (_, _) => channel.Dispose();

        // If the control was disposed while the bridge was still loading, the handler above never runs,
        // so the channel has to be released here.
        if (control.IsDisposed)
        {
            channel.Dispose();
        }

        var navigationLock = ShellNavigation.LockFor(webView);

        webView.NavigationStarting += (_, e) => OnNavigationStarting(navigationLock, e);

        // The control is passed on so a Global Blue window can find the form it belongs to.
        webView.NewWindowRequested += (_, e) => OnNewWindowRequested(control, navigationLock, e);

        return channel;
    }

    private void OnNavigationStarting(RegisterNavigationLock navigationLock, CoreWebView2NavigationStartingEventArgs e)
    {
        // Checked before the policy, so a navigation held by Global Blue's window is not handed elsewhere.
        if (!navigationLock.Permits(e.Uri, e.NavigationId))
        {
            e.Cancel = true;
            AppLog.Warn($"Blocked a navigation to '{e.Uri}' while Global Blue's window is open");
            return;
        }

        switch (_navigation.Classify(e.Uri))
        {
            case NavigationDecision.LoadInApp:
                return;

            case NavigationDecision.OpenExternally:
                e.Cancel = true;
                // The navigation stays cancelled in the view either way.
                if (navigationLock.IsLocked)
                {
                    AppLog.Warn($"Did not open '{e.Uri}' externally while Global Blue's window is open");
                    return;
                }
                ExternalBrowser.Open(e.Uri);
                return;

            default:
                // Anything the policy does not class as LoadInApp or OpenExternally is refused.
                e.Cancel = true;
                AppLog.Warn($"Blocked a navigation to '{e.Uri}'");
                return;
        }
    }

    /// <summary>
    /// async void: any exception escaping here would go to the UI thread's exception handler, so
    /// each awaiting branch catches its own.
    /// </summary>
    private async void OnNewWindowRequested(
        WebView2 opener,
        RegisterNavigationLock navigationLock,
        CoreWebView2NewWindowRequestedEventArgs e)
    {
        var decision = _navigation.ClassifyNewWindow(e.Uri, e.Name);

        // Handled has to be set before anything awaits, or WebView2 falls back to its own window.
        e.Handled = true;

        switch (decision)
        {
            case NewWindowDecision.OpenExternally:
                // Handled is set and NewWindow left empty, so WebView2 opens nothing itself.
                ExternalBrowser.Open(e.Uri);
                return;

            case NewWindowDecision.Block:
                AppLog.Warn($"Blocked a window open request for '{e.Uri}'");
                return;

            case NewWindowDecision.GlobalBlueWindow:
                await OpenGlobalBlueWindowAsync(opener, navigationLock, e);
                return;

            default:
                // The deferral keeps the request open until NewWindow is set. It is completed in
                // finally so the page is never left waiting.
                var deferral = e.GetDeferral();
                ChildBrowserForm? child = null;
                try
                {
                    child = new ChildBrowserForm(this);
                    await child.InitializeAsync();
                    e.NewWindow = child.WebView.CoreWebView2;
                    child.Show();
                }
                catch (Exception error)
                {
                    AppLog.Error($"Could not open a NorveRio window for '{e.Uri}'", error);
                    child?.Dispose();
                }
                finally
                {
                    deferral.Complete();
                }
                return;
        }
    }

    private async Task OpenGlobalBlueWindowAsync(
        WebView2 opener,
        RegisterNavigationLock navigationLock,
        CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Only one Global Blue window at a time, and only over a window that can own it.
        var owner = navigationLock.IsPopupShowing ? null : opener.FindForm();
        // Null both when a Global Blue window is already showing and when the opener is not inside
        // a form.
        if (owner is null)
        {
            AppLog.Warn($"Refused a second Global Blue window for '{e.Uri}'");
            return;
        }

        // Marked before the first await, so a second request arriving during creation sees
        // IsPopupShowing and is refused.
        navigationLock.PopupOpened();

        var deferral = e.GetDeferral();
        GlobalBlueForm? popup = null;
        try
        {
            popup = await GlobalBlueForm.CreateAsync(_environment, owner, navigationLock);
            // Must be assigned before the deferral completes, or the page's window is not bound to
            // this view.
            e.NewWindow = popup.WebView.CoreWebView2;

            // Before ShowOver: the register's own app is kept out of the window before it is shown.
            popup.BlockWebapp(_navigation, _environment);
        }
        catch (Exception error)
        {
            AppLog.Error($"Could not open Global Blue's window for '{e.Uri}'", error);
            popup?.Dispose();
            popup = null;
            navigationLock.PopupClosed();

            // No window will ever close, so nothing else would release the lock.
            navigationLock.Release();
        }
        finally
        {
            deferral.Complete();
        }

        // Showing happens only after the deferral is complete.
        if (popup is null)
        {
            return;
        }

        try
        {
            popup.ShowOver();
        }
        catch (Exception error)
        {
            AppLog.Error($"Could not show Global Blue's window for '{e.Uri}'", error);

            // A visible window goes through OnFormClosed, which re-enables the owner and releases
            // the lock.
            if (popup.Visible)
            {
                popup.Close();
                return;
            }

            // ShowOver disables the owner first, so it has to be enabled again here.
            owner.Enabled = true;
            // Otherwise the same steps as OnFormClosed are done here by hand.
            navigationLock.PopupClosed();
            navigationLock.Release();
            popup.Dispose();
        }
    }
}
