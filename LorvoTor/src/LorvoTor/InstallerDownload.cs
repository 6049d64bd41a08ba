/*
 * Manages the cached installer. InvalidateCache removes the installer and, conditionally, the
 * ready marker. DownloadAsync streams the installer into a uniquely named partial file, enforces
 * size and SHA-256 as it goes, and moves the file into place only when both match, so a failed or
 * cancelled download never replaces the destination.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorvoTor;

internal static class InstallerDownload
{
    /// <summary>
    /// The ready file is deleted when it is missing, is invalid JSON, deserializes to null or names
    /// the given version; a ready file naming a different version is kept. The installer file is
    /// always deleted.
    /// </summary>
    public static void InvalidateCache(string readyPath, string installerPath, string version,
        JsonSerializerOptions json)
    {
        ReleaseManifest? existing = null;
        try
        {
            using var input = File.Open(readyPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            existing = JsonSerializer.Deserialize<ReleaseManifest>(input, json);
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (JsonException) { }
        if (existing is null || existing.LatestVersion == version)
            File.Delete(readyPath);
        File.Delete(installerPath);
    }

    public static async Task DownloadAsync(HttpClient http, ReleaseManifest manifest,
        string destination, TimeSpan deadline, Action<long> progress,
        CancellationToken cancellation)
    {
        // The linked source ends the download when the caller cancels or when the deadline
        // elapses, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(deadline);
        var token = timeout.Token;
        // A random suffix keeps concurrent downloads to the same destination apart; CreateNew
        // fails rather than reuse an existing file.
        var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await http.GetAsync(manifest.Installer.Url,
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length is rejected early; without the header, the running total
            // in the loop enforces the size.
            if (response.Content.Headers.ContentLength is { } length &&
                length != manifest.Installer.SizeBytes)
                throw new InvalidDataException("Installer response size mismatch.");
            using var input = await response.Content.ReadAsStreamAsync(token);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (var output = File.Open(partial, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // Example: with SizeBytes 1000 and a 1200-byte body, this throws on the chunk
                    // that takes the total past 1000, before that chunk is hashed or written.
                    if (total > manifest.Installer.SizeBytes)
                        throw new InvalidDataException("Installer too large.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    progress(total);
                }
                if (total != manifest.Installer.SizeBytes ||
                    !Convert.ToHexString(hash.GetHashAndReset()).Equals(
                        manifest.Installer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installer size or SHA-256 mismatch.");
            }
            // Checked again after the output is closed, so a deadline that expires at this point
            // still blocks the move.
            token.ThrowIfCancellationRequested();
            File.Move(partial, destination, overwrite: true);
        }
        finally
        {
            // Also runs on success, when the partial file has already been moved and nothing
            // remains to delete.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }
}
