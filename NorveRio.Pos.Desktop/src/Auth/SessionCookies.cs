using Microsoft.Web.WebView2.Core;
using NorveRio.Pos.Desktop;

namespace NorveRio.Pos.Desktop.Auth;

/// <summary>
/// Writes the browser session cookies that tell the cashier web app that the authenticated
/// access token is now owned by this native shell.
/// </summary>
public sealed class SessionCookies
{
    /// <summary>
    /// Cookie names and the mode value must match what the cashier web app reads.
    /// </summary>
    private const string AuthModeCookie = "sb_auth_mode";
    private const string AccessTokenCookie = "sb_access_token";
    private const string NativeDeviceMode = "native_device";

    private readonly Func<CoreWebView2?> _webView;
    private readonly AppConfig _config;

    public SessionCookies(Func<CoreWebView2?> webView, AppConfig config)
    {
        _webView = webView;
        _config = config;
    }

    /// <summary>
    /// Updates the browser-wide cookie jar used by WebView2. Refresh tokens stay in the shell;
    /// the page receives only an access token plus the mode marker the web app already knows.
    /// </summary>
    public Task SyncAccessTokenAsync(string? accessToken)
    {
        var view = _webView();
        if (view is null) return Task.CompletedTask;

        // The mode marker is written even when the token is removed, so the page still sees the
        // native device mode after sign-out.
        SetSessionCookie(view, AuthModeCookie, NativeDeviceMode);
        if (accessToken is null)
            DeleteCookie(view, AccessTokenCookie);
        else
            SetSessionCookie(view, AccessTokenCookie, accessToken);

        return Task.CompletedTask;
    }

    private void SetSessionCookie(CoreWebView2 view, string name, string value)
    {
        // AppOrigin must be an absolute URI; the constructor throws otherwise.
        var appUri = new Uri(_config.AppOrigin);
        var cookie = view.CookieManager.CreateCookie(name, value, appUri.Host, "/");
        // HttpOnly keeps page scripts from reading the token; only requests to the app host carry
        // it.
        cookie.IsHttpOnly = true;
        // Secure is set only for an HTTPS origin, since a Secure cookie would not be sent to an
        // HTTP development app.
        cookie.IsSecure = appUri.Scheme == Uri.UriSchemeHttps;
        cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
        // No Expires property leaves a session cookie.
        view.CookieManager.AddOrUpdateCookie(cookie);
    }

    private void DeleteCookie(CoreWebView2 view, string name)
    {
        // Deletion is scoped by the origin URI rather than by host and path, matching cookies the
        // browser would send there.
        view.CookieManager.DeleteCookies(name, _config.AppOrigin);
    }
}
