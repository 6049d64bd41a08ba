using Microsoft.Web.WebView2.Core;
using NorveRio.Pos.Desktop;

namespace NorveRio.Pos.Desktop.Auth;

/// <summary>
/// Auth host backed by the shell's WebView2: it navigates the view and mirrors the access
/// token into session cookies through <see cref="SessionCookies"/>.
/// </summary>
public sealed class WindowAuthHost : IAuthHost
{
    private readonly SessionCookies _cookies;
    private readonly Func<CoreWebView2?> _webView;

    public WindowAuthHost(Func<CoreWebView2?> webView, AppConfig config)
    {
        _webView = webView;
        _cookies = new SessionCookies(_webView, config);
    }

    /// <summary>
    /// Returns without navigating when the view does not exist yet.
    /// </summary>
    public Task NavigateAsync(string url)
    {
        var view = _webView();
        if (view is null) return Task.CompletedTask;
        AppLog.Info($"Navigating to {url}");
        ShellNavigation.Navigate(view, url);
        return Task.CompletedTask;
    }

    public Task SyncAccessTokenAsync(string? accessToken) => _cookies.SyncAccessTokenAsync(accessToken);
}
