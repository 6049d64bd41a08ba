/*
 * Loads the logo embedded as a manifest resource. It returns null instead of throwing when the
 * logo is missing or undecodable.
 */
using System.Reflection;

namespace NorveRio.Pos.Desktop;

public static class AppAssets
{
    private const string LogoResourceName = "NorveRio.Pos.Desktop.Assets.icon.png";

    public static Image? TryLoadLogo()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoResourceName);
            if (stream is null)
            {
                return null;
            }

            using var image = Image.FromStream(stream);
            // Copied because an image read from a stream needs that stream open, and the stream
            // closes on return.
            return new Bitmap(image);
        }
        catch (Exception error)
        {
            AppLog.Warn("Could not load the embedded logo", error);
            return null;
        }
    }
}
