// Plain stand-in for the Edge WebView2 runtime: the event argument types and enums the shell uses
// (see CoreWebView2.cs).
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) : EventArgs
{
    public string Uri { get; } = uri;
    public ulong NavigationId { get; } = navigationId;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public bool IsSuccess { get; } = isSuccess;
    public int HttpStatusCode { get; } = httpStatusCode;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public sealed class CoreWebView2ContentLoadingEventArgs(ulong navigationId) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs;

public sealed class CoreWebView2WebResourceRequest(string uri, string method)
{
    public string Uri { get; } = uri;
    public string Method { get; } = method;
}

public sealed class CoreWebView2WebResourceResponse(int statusCode)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class CoreWebView2WebResourceResponseView(int statusCode)
{
    public int StatusCode { get; } = statusCode;
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponseView Response { get; } = response;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, string name) : EventArgs
{
    private readonly TaskCompletionSource<bool> _deferral = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _deferred;

    public string Uri { get; } = uri;
    public string Name { get; } = name;
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }

    public CoreWebView2Deferral GetDeferral()
    {
        _deferred = true;
        return new CoreWebView2Deferral(() => _deferral.TrySetResult(true));
    }

    /// <summary>Completes when the handler is done: at once, or when its deferral completes.</summary>
    internal Task Deferred => _deferred ? _deferral.Task : Task.CompletedTask;
}

public sealed class CoreWebView2Deferral(Action complete)
{
    public void Complete() => complete();
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind processFailedKind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = processFailedKind;
}

public sealed class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionKind PermissionKind { get; } = permissionKind;
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; } = true;
}

public sealed class CoreWebView2ScreenCaptureStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2SaveAsUIShowingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2DownloadOperation(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation) : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = downloadOperation;
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

/// <summary>
/// Only two of the runtime's permission kinds exist here, so Camera has the value 1 in this stub;
/// in the real enum, Microphone comes before Camera.
/// </summary>
public enum CoreWebView2PermissionKind { UnknownPermission, Camera }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

public enum CoreWebView2WebResourceContext { All }

/// <summary>
/// All is 1 in this stub; in the runtime it is a flags value that covers every source kind.
/// </summary>
public enum CoreWebView2WebResourceRequestSourceKinds { None, All }
