/*
 * Holds the page-side half of the bridge as JavaScript text, which WebViewBridgeChannel registers
 * to run on document creation, plus the two message type names both sides use. The script defines
 * window.norverioElectronBridge, whose methods each post a call message and return a promise kept
 * in a pending map until a matching result arrives. WebViewBridgeChannel parses those calls,
 * checks the type and session, invokes the bridge and posts a result back; the script resolves the
 * promise when ok is true and rejects it with the error text otherwise.
 */
namespace NorveRio.Pos.Desktop.Bridge;

/// <summary>
/// The script injected into every page before any page script runs.
///
/// <para>It talks to the native side only through <c>window.chrome.webview</c> messages and
/// runs only in the top-level document.</para>
///
/// <para>Every call carries a per-document random <c>session</c> and an incrementing <c>id</c>.
/// Replies are matched on both, so a reply for a previous document or an unrelated id is
/// ignored instead of resolving a newer call.</para>
/// </summary>
public static class BridgeScript
{
    /// <summary>
    /// The script text repeats this value as a literal rather than reading the constant, so
    /// changing it here without editing Source makes the channel ignore every call as a foreign
    /// message.
    /// </summary>
    public const string CallMessageType = "sb-bridge-call";
    /// <summary>
    /// Must equal the literal checked in the script's message listener; otherwise every reply is
    /// dropped and the page's promises stay pending.
    /// </summary>
    public const string ResultMessageType = "sb-bridge-result";

    /// <summary>
    /// The session is 16 random bytes written as 32 lowercase hex digits, a form Guid.TryParse
    /// accepts, and that is how the channel checks it before invoking the bridge. Inside a frame,
    /// or with no webview host, the script returns before defining the bridge object.
    /// </summary>
    public const string Source = """
        (() => {
            if (window.top !== window) return;

            const host = window.chrome && window.chrome.webview;
            if (!host) return;

            // Call IDs restart in each document. The session prevents an old document's reply
            // from completing an unrelated call after a reload or navigation.
            // getRandomValues also works for an HTTP development webapp on the local network,
            // where randomUUID is unavailable because the origin is not a secure context.
            const session = Array.from(window.crypto.getRandomValues(new Uint8Array(16)),
                byte => byte.toString(16).padStart(2, "0")).join("");
            const pending = new Map();
            let nextCallId = 1;

            host.addEventListener("message", event => {
                const message = event.data;
                if (!message || typeof message !== "object") return;

                if (message.type === "sb-bridge-result" && message.session === session) {
                    const entry = pending.get(message.id);
                    if (!entry) return;
                    pending.delete(message.id);
                    if (message.ok) entry.resolve(message.result);
                    else entry.reject(new Error(message.error || "NorveRio desktop bridge call failed"));
                    return;
                }
            });

            const call = (method, ...args) => new Promise((resolve, reject) => {
                const id = nextCallId++;
                pending.set(id, {resolve, reject});
                host.postMessage({type: "sb-bridge-call", session, id, method, args});
            });

            window.norverioElectronBridge = {
                openCashDrawer: payload => call("openCashDrawer", payload),
                ensureValidAccessToken: () => call("ensureValidAccessToken"),
                logOut: () => call("logOut"),
                getDevicePublicKeyJwk: () => call("getDevicePublicKeyJwk"),
                signDeviceChallenge: challenge => call("signDeviceChallenge", challenge),
                completeDeviceOnboarding: accessToken => call("completeDeviceOnboarding", accessToken),
                listAvailablePrinters: () => call("listAvailablePrinters"),
                printReceiptV2: payload => call("printReceiptV2", payload),
                printReturnReceipt: payload => call("printReturnReceipt", payload),
                printCreditVoucherV2: payload => call("printCreditVoucherV2", payload),
                printGiftCardV2: payload => call("printGiftCardV2", payload),
                printRightToExchangeV2: payload => call("printRightToExchangeV2", payload),
                printClickAndCollectLabelV2: payload => call("printClickAndCollectLabelV2", payload),
                printTestPageV2: payload => call("printTestPageV2", payload),
                printReceiptLayout: payload => call("printReceiptLayout", payload),
                printDocument: payload => call("printDocument", payload),
                printPriceTagV2: payload => call("printPriceTagV2", payload)
            };
        })();
        """;
}
