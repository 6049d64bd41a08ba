/*
 * Drives the page-to-host bridge of an attached test web view from end to end. Messages are posted
 * as if they came from the page, and the host's replies collect in view.HostMessages, where they
 * are matched back by request id. A call made before the app page has loaded gets no answer, and
 * neither does a call whose reply would land in a newer document. Calls made after the app page
 * loads get one reply each, whether it is a success or an error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using NorveRio.Pos.Desktop;
using NorveRio.Pos.Desktop.Bridge;
using Xunit;

namespace NorveRio.Tests.Shell;

public class BridgeTests
{
    /// <summary>
    /// One random session id is shared by every call this class builds, and Call stamps it into
    /// each message.
    /// </summary>
    static readonly string Session = Guid.NewGuid().ToString("N");

    static string Call(int id, string method, params object[] args) =>
        JsonSerializer.Serialize(new { type = BridgeScript.CallMessageType, session = Session, id, method, args });

    /// <summary>
    /// Single throws if a reply id occurs zero times or more than once, so each use also checks
    /// that the request got exactly one reply.
    /// </summary>
    static JsonElement Answer(CoreWebView2 view, int id) =>
        view.HostMessages.Select(message => JsonDocument.Parse(message).RootElement).Single(message => message.GetProperty("id").GetInt32() == id);

    [Fact]
    public void PageCallsReachTheBridgeAndAreAnswered() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        var diagnostics = new List<Dictionary<string, string?>>();
        // The callback records the diagnostic values the host reports for bridge operations, and
        // the single print below is expected to add exactly one entry.
        using var shell = await AttachedView.StartAsync(server, (_, values) => diagnostics.Add(values));
        var (view, config, keys) = (shell.View, shell.Config, shell.Keys);
        Assert.Equal([BridgeScript.Source], view.DocumentCreatedScripts);
        Assert.EndsWith("norverio-desktop-client/1.2.3 norverio-pos-desktop/1.2.3", view.Settings.UserAgent);

        // Before the app page is loaded the document is not the app's: no answer.
        view.PostMessageFromPage(Call(1, "getDevicePublicKeyJwk"));
        Assert.Equal(200, await Ui.NavigateAsync(view, config.AppUrl("/")));

        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var received = Task.Run(async () =>
        {
            using var client = await printer.AcceptTcpClientAsync();
            return await new StreamReader(client.GetStream()).ReadToEndAsync();
        });
        view.PostMessageFromPage(Call(2, "printPriceTagV2", new
        {
            priceTagPrinterType = "ZEBRA_RFID_SGTIN",
            priceTagPrinterName = "127.0.0.1:" + ((IPEndPoint)printer.LocalEndpoint).Port,
            zpl = "^XA^FDSKU1^FS^XZ",
        }));
        view.PostMessageFromPage(Call(3, "noSuchMethod"));
        view.PostMessageFromPage(Call(4, "getDevicePublicKeyJwk"));
        // Three replies are expected, for calls 2 to 4. Call 1 was posted before navigation and
        // must stay unanswered, which the last assertion checks by searching for its id.
        await Ui.Until(() => view.HostMessages.Count == 3);
        printer.Stop();

        Assert.Equal("^XA^FDSKU1^FS^XZ", await received);
        var printed = Answer(view, 2);
        Assert.True(printed.GetProperty("ok").GetBoolean());
        Assert.Equal("success", printed.GetProperty("result").GetProperty("kind").GetString());
        Assert.Equal("success", diagnostics.Single()["outcome"]);
        var unknown = Answer(view, 3);
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown NorveRio bridge method 'noSuchMethod'", unknown.GetProperty("error").GetString());
        Assert.Equal(keys.GetPublicKeyJwk().Kid, Answer(view, 4).GetProperty("result").GetProperty("kid").GetString());
        // The trailing comma keeps the search from matching an id that only starts with 1.
        Assert.DoesNotContain(view.HostMessages, message => message.Contains("\"id\":1,"));
    });

    [Fact]
    public void ANewDocumentDropsRepliesMeantForTheOldOne() => Ui.Run(async () =>
    {
        using var server = Servers.Start();
        using var shell = await AttachedView.StartAsync(server);
        var (view, config) = (shell.View, shell.Config);
        await Ui.NavigateAsync(view, config.AppUrl("/"));

        // Sign-in takes a round trip to the server; the page navigates away meanwhile.
        view.PostMessageFromPage(Call(1, "ensureValidAccessToken"));
        await Ui.NavigateAsync(view, config.AppUrl("/device_onboarding"));
        // The half-second wait gives a late reply time to arrive, so the empty check means the
        // reply was dropped rather than not yet sent.
        await Task.Delay(500);

        Assert.Empty(view.HostMessages);
    });
}
