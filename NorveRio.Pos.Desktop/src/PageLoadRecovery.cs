namespace NorveRio.Pos.Desktop;

/// <summary>What the main window does after a navigation event: nothing, hide the overlay, or show it and reload later.</summary>
public sealed record PageLoadStep(PageLoadOutcome Outcome, TimeSpan? ReloadIn = null, string? FailedUrl = null);

/// <summary>
/// Follows the main view's navigations to web app pages. A page that got no answer or a server error
/// fails, and is reloaded after growing delays; after the last one only Retry reloads it.
/// </summary>
public sealed class PageLoadRecovery(NavigationPolicy navigation)
{
    private static readonly TimeSpan[] ReloadDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)];

    private ulong? _navigationId;
    private string? _url;
    private bool _answered;
    private int _failures;

    /// <summary>A tracked app page is loading and its document has not answered yet.</summary>
    public bool AwaitsResponse => _navigationId is not null && !_answered;

    /// <summary>The app page that failed last, until a page loads.</summary>
    public string? FailedUrl { get; private set; }

    public void NavigationStarting(ulong navigationId, string uri)
    {
        // A redirect keeps its navigation id; the document is then looked for at the new address.
        if (!navigation.IsInternal(uri)) { _navigationId = null; return; }
        _navigationId = navigationId;
        _url = uri;
        _answered = false;
    }

    public PageLoadStep ResponseReceived(string uri, string method)
    {
        if (AwaitsResponse && method == "GET" && uri == _url) _answered = true;
        return new PageLoadStep(PageLoadOutcome.Unchanged);
    }

    public PageLoadStep NavigationCompleted(ulong navigationId, int httpStatusCode, bool cancelled)
    {
        if (navigationId != _navigationId) return new PageLoadStep(PageLoadOutcome.Unchanged);
        var url = _url!;
        _navigationId = null;
        if (cancelled) return new PageLoadStep(PageLoadOutcome.Unchanged);
        if (_answered && httpStatusCode is > 0 and < 500)
        {
            _failures = 0;
            FailedUrl = null;
            return new PageLoadStep(PageLoadOutcome.Loaded);
        }
        FailedUrl = url;
        var delay = _failures < ReloadDelays.Length ? ReloadDelays[_failures] : (TimeSpan?)null;
        _failures++;
        return new PageLoadStep(PageLoadOutcome.Failed, delay, url);
    }

    /// <summary>The operator asked for a reload: automatic reloads start over.</summary>
    public void Retry() => _failures = 0;
}
