using System.Net;
using System.Security.Cryptography;
using LorvoTor;
using Xunit;

namespace LorvoTor.Tests;

public class StagingTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, which Dispose deletes with everything in it.
    /// </summary>
    readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Serves <paramref name="body"/> once on a loopback port and returns the URL.</summary>
    static string ServeOnce(byte[] body)
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // Chunked transfer sends no Content-Length, so the downloader has to check the byte
            // count against the manifest size itself.
            context.Response.SendChunked = true;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            // The listener serves a single request and then closes.
            listener.Close();
        });
        return url + "NorveRio.msi";
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is released at once so
        // HttpListener can bind it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Uppercase hex with no separators.
    /// </summary>
    static string Sha256(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    [Fact]
    public async Task DownloadPublishesAVerifiedInstaller()
    {
        var body = new byte[300_000];
        new Random(1).NextBytes(body);
        // The staging folder does not exist yet on a fresh machine.
        var destination = Path.Combine(_folder, "staging", "NorveRio.msi");
        var seen = new List<long>();

        // seen collects each progress report, and the last one must equal the full size.
        await InstallerDownload.DownloadAsync(new HttpClient(), ReleaseTests.Manifest(url: ServeOnce(body), size: body.Length, sha256: Sha256(body)),
            destination, TimeSpan.FromSeconds(30), seen.Add, CancellationToken.None);

        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.Equal(body.Length, seen[^1]);
        // Apart from the published installer, no partial or temporary file is left.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "staging")));
    }

    /// <summary>
    /// A wrong hash is refused even when the length matches, and a short or long body is refused
    /// even when it carries its own correct hash.
    /// </summary>
    [Theory]
    [InlineData(10, 10, false)] // wrong hash
    [InlineData(10, 11, true)] // shorter than promised
    [InlineData(12, 11, true)] // longer than promised
    public async Task BadDownloadsAreRefusedAndTheirPartialFilesRemoved(int served, int promised, bool hashMatchesServed)
    {
        var body = new byte[served];
        var manifest = ReleaseTests.Manifest(url: ServeOnce(body), size: promised, sha256: hashMatchesServed ? Sha256(body) : new string('f', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() => InstallerDownload.DownloadAsync(new HttpClient(), manifest,
            Path.Combine(_folder, "NorveRio.msi"), TimeSpan.FromSeconds(30), _ => { }, CancellationToken.None));

        // A refused download leaves nothing in the destination folder.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void InvalidateCacheKeepsAManifestOfAnotherVersion()
    {
        var ready = Path.Combine(_folder, "ready.json");
        var installer = Path.Combine(_folder, "installer.msi");
        WindowsState.WriteAtomic(ready, ReleaseTests.Manifest("2026-03-16-1"));
        File.WriteAllText(installer, "msi");

        // ready.json is removed only when it names the given version; the installer file is
        // deleted either way.
        InstallerDownload.InvalidateCache(ready, installer, "2026-03-15-2", WindowsState.Json);
        Assert.True(File.Exists(ready));
        Assert.False(File.Exists(installer));

        InstallerDownload.InvalidateCache(ready, installer, "2026-03-16-1", WindowsState.Json);
        Assert.False(File.Exists(ready));
    }

    [Fact]
    public void StateIsWrittenAtomicallyAsSnakeCaseJson()
    {
        var path = Path.Combine(_folder, "state.json");
        WindowsState.WriteAtomic(path, new global::NorveRio.Pos.Desktop.Updates.UpdateStatus("downloading", "2026-03-15-2", 5, 10, null, false));

        Assert.Contains("\"downloaded_bytes\":5", File.ReadAllText(path));
        Assert.Contains("\"initial_update_complete\":false", File.ReadAllText(path));
        WindowsState.WriteAtomic(path, ReleaseTests.Manifest());
        Assert.Equal(ReleaseTests.Manifest(), WindowsState.ReadJson<ReleaseManifest>(path));
        // Replacing the file leaves no temporary file beside it.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void CleanupKeepsLeasedCopiesAndTheStagedInstaller()
    {
        var leased = Directory.CreateDirectory(Path.Combine(_folder, "workers", "a")).FullName;
        var idle = Directory.CreateDirectory(Path.Combine(_folder, "workers", "b")).FullName;
        var kept = Directory.CreateDirectory(Path.Combine(_folder, "workers", "c")).FullName;
        // A held lease protects its copy from cleanup, and the kept path is spared even without a
        // lease.
        using (UpdateRetention.AcquireRuntimeLease(leased))
        {
            UpdateRetention.CleanupRuntimeCopies(Path.Combine(_folder, "workers"), kept);
        }
        Assert.True(Directory.Exists(leased));
        Assert.False(Directory.Exists(idle));
        Assert.True(Directory.Exists(kept));

        var staging = Directory.CreateDirectory(Path.Combine(_folder, "staging")).FullName;
        File.WriteAllText(Path.Combine(staging, "new.msi"), "");
        File.WriteAllText(Path.Combine(staging, "old.msi.partial"), "");
        // Everything in staging except the named installer is removed, partial downloads included.
        UpdateRetention.CleanupStaging(_folder, Path.Combine(staging, "new.msi"));
        Assert.Equal([Path.Combine(staging, "new.msi")], Directory.GetFiles(staging));
    }
}
