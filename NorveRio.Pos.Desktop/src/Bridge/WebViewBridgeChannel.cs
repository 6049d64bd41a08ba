using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using NorveRio.Pos.Desktop;

namespace NorveRio.Pos.Desktop.Bridge;

/// <summary>
/// Wires the WebView2 side of the bridge: the injected script, incoming calls, and results.
///
/// <para>Every call is validated against the current document (navigation policy and the
/// per-document session) before it reaches the trust boundary.
/// The page never receives raw exception text for methods whose error shape it depends on
/// (<see cref="BridgeFailure"/>).</para>
/// </summary>
public sealed class WebViewBridgeChannel : IDisposable
{
    private readonly CoreWebView2 _webView;
    private readonly NorverioBridge _bridge;
    private readonly NavigationPolicy _navigation;

    /// <summary>
    /// Incremented every time a new document is about to begin loading (including fragment
    /// navigation). Replies computed for a previous document must never be delivered to a
    /// later one, because the page API resolves them purely by id.
    /// </summary>
    private long _documentGeneration;

    private bool _disposed;

    private WebViewBridgeChannel(CoreWebView2 webView, NorverioBridge bridge, NavigationPolicy navigation)
    {
        _webView = webView;
        _bridge = bridge;
        _navigation = navigation;
    }

    public static async Task<WebViewBridgeChannel> AttachAsync(
        CoreWebView2 webView,
        NorverioBridge bridge,
        NavigationPolicy navigation,
        string version)
    {
        // The user agent is extended before any script or handler is attached, so every request
        // the page makes carries the shell version.
        webView.Settings.UserAgent = UserAgent.Extend(webView.Settings.UserAgent, version);

        var channel = new WebViewBridgeChannel(webView, bridge, navigation);
        // Handlers are subscribed before the script is registered, so no call from a document
        // created during registration is missed.
        webView.WebMessageReceived += channel.OnWebMessageReceived;
        webView.ContentLoading += channel.OnContentLoading;
        try
        {
            await webView.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript.Source);
            return channel;
        }
        catch
        {
            // Do not leave a half-wired channel behind if script registration fails.
            webView.WebMessageReceived -= channel.OnWebMessageReceived;
            webView.ContentLoading -= channel.OnContentLoading;
            channel.Dispose();
            throw;
        }
    }

    private void OnContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e)
    {
        // Replies captured under an older generation are dropped in Post, so an id from the
        // previous document cannot resolve a call in the new one.
        _documentGeneration++;
    }

    /// <summary>
    /// After this, late asynchronous replies recognize themselves as stale and are dropped.
    /// COM event handlers stay subscribed for the webview's lifetime; the generation guard and
    /// this flag make every such handler a no-op.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        // Bumping the generation here makes any reply still awaiting InvokeAsync stale, even if
        // Post runs before the disposed check would matter.
        _documentGeneration++;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_disposed) return;

        if (!_navigation.IsInternal(e.Source))
        {
            AppLog.Warn($"Ignoring a bridge call from '{e.Source}'");
            return;
        }

        // Captured before the await so the reply is checked against the document that sent the
        // call, not the one current when it finishes.
        var generation = _documentGeneration;
        string? session = null;
        // Stays 0 until parsed; a failure before that posts nothing because session is still null
        // or invalid.
        var id = 0;
        var method = "(unknown)";
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() != BridgeScript.CallMessageType)
                return; // A foreign or malformed message. Ignore it without a reply.

            // Session and id are validated before anything reaches the trust boundary: a bad
            // request is rejected without replying, because there is no pending call to fail.
            session = root.GetProperty("session").GetString();
            // Throwing leaves session holding the invalid value, so Post refuses to reply and the
            // page gets no answer for it.
            if (!Guid.TryParse(session, out _))
                throw new BridgeCallException("A bridge call arrived without a valid document session");

            id = root.GetProperty("id").GetInt32();
            method = root.GetProperty("method").GetString()
                ?? throw new BridgeCallException("A bridge call arrived without a method name");
            var args = root.TryGetProperty("args", out var argsElement) && argsElement.ValueKind == JsonValueKind.Array
                ? argsElement.EnumerateArray().Select(argument => argument.Clone()).ToArray()
                : [];

            var result = await _bridge.InvokeAsync(method, args);
            // ok is true even when result is null; the serializer then omits result, and the page
            // resolves with undefined.
            Post(generation, session, new { type = BridgeScript.ResultMessageType, session, id, ok = true, result });
        }
        catch (Exception exception)
        {
            AppLog.Error($"The bridge call '{method}' failed", exception);
            // Methods listed by BridgeFailure resolve with a structured failure value instead of
            // rejecting, so the page keeps its expected result shape.
            if (BridgeFailure.MustResolve(method))
                Post(generation, session, new
                {
                    type = BridgeScript.ResultMessageType,
                    session,
                    id,
                    ok = true,
                    result = BridgeFailure.ResolutionFor(exception)
                });
            else
                Post(generation, session, new
                {
                    type = BridgeScript.ResultMessageType,
                    session,
                    id,
                    ok = false,
                    error = BridgeFailure.SafeMessage(exception)
                });
        }
    }

    private void Post(long generation, string? session, object message)
    {
        if (_disposed || generation != _documentGeneration) return; // The page moved on.
        // A call rejected before its session parsed has no document to answer; replying would not
        // match any pending entry.
        if (!Guid.TryParse(session, out _)) return; // No session, nowhere to resolve to.
        try
        {
            _webView.PostWebMessageAsJson(JsonSerializer.Serialize(message, Json));
        }
        catch (Exception exception)
        {
            // The view can become invalid when the window closes mid-call. The reply has no
            // destination anymore; record it and move on.
            AppLog.Warn("Could not deliver a bridge message to the page", exception);
        }
    }
}
