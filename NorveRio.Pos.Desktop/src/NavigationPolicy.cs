namespace NorveRio.Pos.Desktop;

/// <summary>
/// Decides where a URL may go: pages of the cashier web app load in the shell, other web pages go to
/// the default browser, anything else is blocked.
/// </summary>
public sealed class NavigationPolicy(string appOrigin)
{
    public string AppOrigin { get; } = new Uri(appOrigin).GetLeftPart(UriPartial.Authority);

    /// <summary>Same scheme, host and port as the web app.</summary>
    public bool IsInternal(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
        string.Equals(parsed.GetLeftPart(UriPartial.Authority), AppOrigin, StringComparison.OrdinalIgnoreCase);

    public NavigationDecision Classify(string uri) =>
        IsInternal(uri) ? NavigationDecision.LoadInApp
        : IsWeb(uri) ? NavigationDecision.OpenExternally
        : NavigationDecision.Block;

    /// <summary>Decided by the URI alone; the window name is not trusted.</summary>
    public NewWindowDecision ClassifyNewWindow(string uri, string name) =>
        IsInternal(uri) ? NewWindowDecision.NorverioWindow
        : GlobalBluePopup.MayNavigateTo(uri) ? NewWindowDecision.GlobalBlueWindow
        : IsWeb(uri) ? NewWindowDecision.OpenExternally
        : NewWindowDecision.Block;

    private static bool IsWeb(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp);
}

/// <summary>What Global Blue's window may reach: Global Blue's own https pages.</summary>
public static class GlobalBluePopup
{
    public static bool MayNavigateTo(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
        parsed.Scheme == Uri.UriSchemeHttps &&
        parsed.IsDefaultPort &&
        (parsed.Host.Equals("globalblue.com", StringComparison.OrdinalIgnoreCase) ||
         parsed.Host.EndsWith(".globalblue.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>The camera only for a Global Blue page asking from a Global Blue document.</summary>
    public static bool MayUseCamera(string? uri, string? source) => MayNavigateTo(uri) && MayNavigateTo(source);
}

/// <summary>
/// Holds the register's view still while Global Blue's window is open and for a grace period after:
/// the page may not navigate it, only the shell may. Each PopupOpened is paired with one Release.
/// </summary>
public sealed class RegisterNavigationLock
{
    private readonly object _gate = new();
    private int _holds;
    private bool _popupShowing;
    private string? _shellTarget;
    private ulong? _shellNavigation;

    public bool IsLocked { get { lock (_gate) return _holds > 0; } }

    public bool IsPopupShowing { get { lock (_gate) return _popupShowing; } }

    /// <summary>The shell is about to navigate the view to <paramref name="url"/>; that navigation is let through.</summary>
    public void ShellNavigating(string url)
    {
        lock (_gate) { _shellTarget = url; }
    }

    /// <summary>Unlocked, everything passes; locked, only the shell's own navigation (and its redirects).</summary>
    public bool Permits(string uri, ulong navigationId)
    {
        lock (_gate)
        {
            if (_shellTarget == uri)
            {
                _shellTarget = null;
                _shellNavigation = navigationId;
                return true;
            }
            return _holds == 0 || _shellNavigation == navigationId;
        }
    }

    public void PopupOpened()
    {
        lock (_gate) { _holds++; _popupShowing = true; }
    }

    public void PopupClosed()
    {
        lock (_gate) { _popupShowing = false; }
    }

    public void Release()
    {
        lock (_gate) { if (_holds > 0) _holds--; }
    }
}
