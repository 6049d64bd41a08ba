using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace NorveRio.Pos.Desktop;

/// <summary>
/// The single WebView2 runtime environment. Every WebView in this shell
/// must be constructed from the same environment: a second environment
/// cannot attach to the same user data folder.
/// </summary>
public static class WebViewEnvironmentFactory
{
    /// <summary>
    /// Holds the one environment for the process; set only after CreateAsync succeeds, so a failed
    /// attempt leaves it null and the next call tries again.
    /// </summary>
    private static CoreWebView2Environment? _environment;

    /// <summary>
    /// Creates the environment once and returns the shared instance after that.
    /// Fails with <see cref="WebViewRuntimeUnavailableException"/> when the
    /// Evergreen Runtime is missing while still loading it; a missing runtime
    /// kills the whole process, so the check has to happen before that.
    /// </summary>
    public static async Task<CoreWebView2Environment> GetOrCreateAsync(AppConfig config)
    {
        // Not synchronised: two overlapping first calls could each create an environment, so
        // callers are expected to await the first call before making another.
        if (_environment is not null)
        {
            return _environment;
        }

        // Null means the installed Evergreen Runtime; a path means a Fixed Version runtime shipped
        // in that folder.
        var browserFolder = config.BrowserExecutableFolder;

        // Userdata is always outside the app folder: the app folder may be
        // read-only and is replaced wholesale when a full update is needed.
        var userData = Path.Combine(config.UserDataFolder, "webview2");
        // Created up front so CreateAsync gets an existing profile folder on a first run.
        Directory.CreateDirectory(userData);

        // A configured folder that is absent is reported in plain words here rather than as a
        // runtime failure from CreateAsync.
        if (browserFolder is not null && !Directory.Exists(browserFolder))
        {
            throw new WebViewRuntimeUnavailableException(
                "The configured WebView2 runtime folder does not exist:" +
                Environment.NewLine + browserFolder);
        }

        try
        {
            _environment = await CoreWebView2Environment.CreateAsync(browserFolder, userData,
                new CoreWebView2EnvironmentOptions());
        }
        catch (WebView2RuntimeNotFoundException exception)
        {
            throw new WebViewRuntimeUnavailableException(
                "The Microsoft Edge WebView2 Runtime is not installed on this machine." +
                Environment.NewLine + Environment.NewLine +
                "NorveRio cannot show its user interface without it. Install the " +
                "Evergreen WebView2 Runtime from Microsoft and start NorveRio again.",
                exception);
        }
        catch (Exception exception)
        {
            // Second instance against the same userdata folder, corrupt profile,
            // incompatible fixed runtime: anything else is as unrecoverable here.
            throw new WebViewRuntimeUnavailableException(
                "The Microsoft Edge WebView2 Runtime could not be started." +
                Environment.NewLine + Environment.NewLine + exception.Message,
                exception);
        }

        // Logs which runtime and profile actually started, so a support log shows Evergreen versus
        // Fixed Version.
        AppLog.Info($"WebView2 runtime {_environment.BrowserVersionString} " +
            $"({(browserFolder is null ? "Evergreen" : "Fixed Version at " + browserFolder)}), " +
            $"profile {userData}");
        return _environment;
    }
}
