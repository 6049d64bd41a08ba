/*
 * Covers the shell's navigation rules at two levels. The first is pure classification by
 * NavigationPolicy, GlobalBluePopup and RegisterNavigationLock. The second is live behaviour, with
 * an attached view opening ChildBrowserForm and GlobalBlueForm windows. The policy is built for
 * one https origin, and the cases show that scheme, host and port must all match it for a page to
 * load in the app. While a GlobalBlueForm is open, the register form is disabled and page
 * navigations are cancelled until the window closes and the lock is released.
 */
using Microsoft.Web.WebView2.Core;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Bridge;
using Xunit;

namespace NorveRio.Tests.Shell;

public class NavigationTests
{
    static readonly NavigationPolicy Policy = new("https://pos.norverio.example/");

    /// <summary>
    /// Same origin with a path and query loads in the app. Another host, plain http or a
    /// non-default port opens externally. The file and javascript schemes are blocked.
    /// </summary>
    [Theory]
    [InlineData("https://pos.norverio.example/sales?x=1", NavigationDecision.LoadInApp)]
    [InlineData("https://www.example.org/help", NavigationDecision.OpenExternally)]
    [InlineData("http://pos.norverio.example/", NavigationDecision.OpenExternally)]
    [InlineData("https://pos.norverio.example:8443/", NavigationDecision.OpenExternally)]
    [InlineData("file:///C:/Windows/win.ini", NavigationDecision.Block)]
    [InlineData("javascript:alert(1)", NavigationDecision.Block)]
    public void NavigationsAreClassifiedByOrigin(string uri, NavigationDecision decision) => Assert.Equal(decision, Policy.Classify(uri));

    /// <summary>
    /// The window name does not decide the outcome. An app URL named globalblue still gets a
    /// NorverioWindow, while an http URL or a host that only begins with globalblue.com opens
    /// externally.
    /// </summary>
    [Theory]
    [InlineData("https://pos.norverio.example/receipt/1", "globalblue", NewWindowDecision.NorverioWindow)]
    [InlineData("https://shop.globalblue.com/tax-free", "", NewWindowDecision.GlobalBlueWindow)]
    [InlineData("http://shop.globalblue.com/tax-free", "", NewWindowDecision.OpenExternally)]
    [InlineData("https://globalblue.com.evil.example/", "globalblue", NewWindowDecision.OpenExternally)]
    [InlineData("about:blank", "", NewWindowDecision.Block)]
    public void NewWindowsAreClassifiedByTheirUri(string uri, string name, NewWindowDecision decision) =>
        Assert.Equal(decision, Policy.ClassifyNewWindow(uri, name));

    [Fact]
    public void GlobalBlueWindowKeepsToGlobalBluePages()
    {
        // In these cases MayNavigateTo accepts an https globalblue.com page on the default port
        // and refuses a non-default port or another site. MayUseCamera turns on its second URL,
        // the page in the window.
        Assert.True(GlobalBluePopup.MayNavigateTo("https://globalblue.com/"));
        Assert.False(GlobalBluePopup.MayNavigateTo("https://www.globalblue.com:444/"));
        Assert.False(GlobalBluePopup.MayNavigateTo("https://pos.norverio.example/"));
        Assert.True(GlobalBluePopup.MayUseCamera("https://scan.globalblue.com/", "https://www.globalblue.com/form"));
        Assert.False(GlobalBluePopup.MayUseCamera("https://scan.globalblue.com/", "https://pos.norverio.example/"));
    }

    [Fact]
    public void TheRegisterLockHoldsPageNavigationsUntilEveryPopupIsReleased()
    {
        // Without any popup, every navigation is permitted; the second argument is the navigation
        // id.
        var navigationLock = new RegisterNavigationLock();
        Assert.True(navigationLock.Permits("https://pos.norverio.example/a", 1));

        navigationLock.PopupOpened();
        Assert.True(navigationLock.IsLocked && navigationLock.IsPopupShowing);
        Assert.False(navigationLock.Permits("https://pos.norverio.example/a", 2));
        // The shell's own navigation, and its redirects, still pass.
        navigationLock.ShellNavigating("https://pos.norverio.example/b");
        Assert.True(navigationLock.Permits("https://pos.norverio.example/b", 3));
        Assert.True(navigationLock.Permits("https://pos.norverio.example/c", 3));
        Assert.False(navigationLock.Permits("https://pos.norverio.example/b", 4));

        // Closing the popup does not unlock at once: IsLocked stays true until Release is called.
        navigationLock.PopupClosed();
        Assert.False(navigationLock.IsPopupShowing);
        Assert.True(navigationLock.IsLocked);
        // A second window opened during the first one's grace period keeps the lock after the first is released.
        navigationLock.PopupOpened();
        navigationLock.Release();
        Assert.True(navigationLock.IsLocked);
        navigationLock.PopupClosed();
        navigationLock.Release();
        Assert.True(navigationLock.Permits("https://pos.norverio.example/a", 5));
    }

    [Fact]
    public void PageRequestsForWindowsGetAChildWindowOrNothing() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        using var shell = await AttachedView.StartAsync(server);
        var (view, config) = (shell.View, shell.Config);

        // OpenWindowFromPageAsync returns the new window's CoreWebView2, or null when the request
        // is refused, as happens for about:blank below.
        var child = await view.OpenWindowFromPageAsync(config.AppUrl("/receipt"), "");
        Assert.NotNull(child);
        var childForm = System.Windows.Forms.Application.OpenForms.OfType<ChildBrowserForm>().Single();
        await Ui.Until(() => child!.Source == config.AppUrl("/receipt"));
        // The child gets the bridge too.
        Assert.Equal([BridgeScript.Source], child!.DocumentCreatedScripts);

        Assert.Null(await view.OpenWindowFromPageAsync("about:blank", ""));

        child.CloseFromPage();
        // Closing from the page has already disposed the hosting ChildBrowserForm by the time the
        // call returns.
        Assert.True(childForm.IsDisposed);
    });

    [Fact]
    public void GlobalBluesWindowHoldsTheRegisterUntilItCloses() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        using var shell = await AttachedView.StartAsync(server);
        var (view, config) = (shell.View, shell.Config);
        using var register = new System.Windows.Forms.Form();
        // The shell control is placed in a real form so that disabling the register can be
        // observed through Enabled.
        register.Controls.Add(shell.Control);
        register.Show();
        var completed = new List<CoreWebView2WebErrorStatus>();
        view.NavigationCompleted += (_, e) => completed.Add(e.WebErrorStatus);

        var popup = await view.OpenWindowFromPageAsync("https://shop.globalblue.com/tax-free", "");
        Assert.NotNull(popup);
        var window = System.Windows.Forms.Application.OpenForms.OfType<GlobalBlueForm>().Single();
        Assert.Same(window.WebView.CoreWebView2, popup);
        Assert.False(register.Enabled);
        // One window at a time, and the register's pages wait while it is open, as do pages outside the app.
        Assert.Null(await view.OpenWindowFromPageAsync("https://shop.globalblue.com/other", ""));
        // Both navigations are expected to end as OperationCanceled: the app URL because of the
        // lock, and the file URL because it lies outside the app.
        view.Navigate(config.AppUrl("/"));
        view.Navigate("file:///etc/passwd");
        await Ui.Until(() => completed.Count == 2);
        Assert.All(completed, status => Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, status));

        popup!.CloseFromPage();
        await Ui.Until(() => window.IsDisposed && register.Enabled);
        // The lock is let go a few seconds after the window closed.
        await Ui.Until(() => !ShellNavigation.LockFor(view).IsLocked);
        view.Navigate(config.AppUrl("/"));
        await Ui.Until(() => completed.Count == 3);
        Assert.Equal(config.AppUrl("/"), view.Source);
    });
}
