/*
 * Extends the browser user agent with two client tokens, each followed by the same version.
 */
namespace NorveRio.Pos.Desktop.Bridge;

public static class UserAgent {
    public const string DesktopClientToken = "norverio-desktop-client/";

    public static string Extend(string browserUserAgent, string version) =>
        $"{browserUserAgent} {DesktopClientToken}{version} norverio-pos-desktop/{version}";
}
