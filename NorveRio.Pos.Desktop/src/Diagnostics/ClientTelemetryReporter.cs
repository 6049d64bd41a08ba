/*
 * Queues sanitized operational events and posts them, with periodic heartbeats, to a per-tenant
 * telemetry endpoint from one background loop. Report builds each event from identity fields,
 * message and attributes, suppresses repeats for five minutes and evicts the oldest event past
 * QueueLimit. Start runs PumpAsync, which calls SendAsync repeatedly and sleeps between passes
 * unless RequestHeartbeat wakes it. A single lock guards the queue, the suppression map and the
 * binding id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace NorveRio.Pos.Desktop.Diagnostics;

// Sends ONLY sanitized device facts and coarse operational events. The POS
// page must never put cart, payment, customer, token, header, response, or
// hardware payload details in any value reaching this type.
public sealed class ClientTelemetryReporter : IAsyncDisposable {
    public const int QueueLimit = 32;
    private readonly HttpClient _http;
    private readonly AppConfig _config;
    private readonly string _version;
    private readonly Func<string?> _accessToken;
    private readonly Func<CancellationToken, Task<Dictionary<string, string>>> _snapshot;
    private readonly Action _revalidate;
    private readonly Action<string, Exception?> _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, string> _identity;
    private readonly Queue<ClientTelemetryEvent> _queue = [];
    private readonly Dictionary<string, DateTimeOffset> _suppressed = [];
    private readonly Lock _gate = new();
    /// <summary>
    /// Capacity one, so several wake requests made before the pump waits collapse into one early
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stopping = new();
    private Task? _pump;
    private string? _bindingId;
    /// <summary>
    /// Starts at one so the first pump pass sends a heartbeat.
    /// </summary>
    private int _heartbeatRequested = 1;

    public ClientTelemetryReporter(HttpClient http, AppConfig config, string version,
        Func<string?> accessToken, Dictionary<string, string> identity,
        Func<CancellationToken, Task<Dictionary<string, string>>> snapshot,
        Action revalidate, Action<string, Exception?> log,
        Func<DateTimeOffset>? now = null) {
        _http = http; _config = config; _version = version; _accessToken = accessToken;
        // Keeps at most ten identity pairs, each value sanitized and cut to 500 characters.
        _identity = identity.Take(10).ToDictionary(pair => pair.Key, pair => Sanitize(pair.Value, 500));
        _snapshot = snapshot; _revalidate = revalidate; _log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public void Start() => _pump ??= Task.Run(PumpAsync);
    public void RequestHeartbeat() {
        Interlocked.Exchange(ref _heartbeatRequested, 1);
        // A release while the semaphore already holds its one count throws, and a wake is already
        // pending then, so it is ignored.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public void Report(string name, string severity, string message, Exception? error = null,
        Dictionary<string, string>? attributes = null) {
        try {
            var values = _identity.Take(10).ToDictionary(pair => pair.Key,
                pair => Sanitize(pair.Value, 500));
            values["message"] = Sanitize(message, 500);
            // Attributes may overwrite identity or message keys; once the map reaches 20 entries,
            // further attributes are dropped.
            foreach (var pair in attributes ?? []) if (values.Count < 20) values[pair.Key] = Sanitize(pair.Value, 500);
            var item = new ClientTelemetryEvent(name, severity, values,
                error?.GetType().FullName is { } type ? Sanitize(type, 200) : null,
                error is null ? null : Sanitize(error.Message, 2000),
                error?.StackTrace is { } stack ? Sanitize(stack, 4000) : null);
            using var scope = _gate.EnterScope();
            // Events matching on name, severity, message, exception message, operation and outcome
            // share one key and are dropped for five minutes after the first is queued.
            var key = $"{name}|{severity}|{values["message"]}|{item.ExceptionMessage}|{values.GetValueOrDefault("operation")}|{values.GetValueOrDefault("outcome")}";
            var now = _now();
            if (_suppressed.TryGetValue(key, out var blockedUntil) && now - blockedUntil < TimeSpan.FromMinutes(5)) return;
            // Expired keys are pruned on each report; if 256 still remain, one entry is evicted to
            // bound the map.
            foreach (var expired in _suppressed.Where(pair => now - pair.Value >= TimeSpan.FromMinutes(5)).Select(pair => pair.Key).ToArray()) _suppressed.Remove(expired);
            if (_suppressed.Count >= 256) _suppressed.Remove(_suppressed.Keys.First());
            _suppressed[key] = now;
            if (_queue.Count == QueueLimit) _queue.Dequeue(); // oldest coarse event
            _queue.Enqueue(item);
        } catch (Exception exception) { _log("Could not queue POS telemetry", exception); }
    }

    internal async Task<bool> SendAsync(bool heartbeat, CancellationToken cancellation = default) {
        // Without a readable session nothing is sent, and the pump treats the pass as failed and
        // waits 30 seconds.
        var session = TelemetrySession.Read(_accessToken(), _now());
        if (session is null) return false;
        ClientTelemetryEvent[] events;
        lock (_gate) {
            // A change of binding clears events queued under the previous one, so they never go
            // out with the new session.
            if (_bindingId is not null && _bindingId != session.BindingId) _queue.Clear();
            _bindingId = session.BindingId;
            events = _queue.Take(5).ToArray();
        }
        if (!heartbeat && events.Length == 0) return true;
        Dictionary<string, string>? resources = null;
        if (heartbeat) {
            resources = new Dictionary<string, string>(_identity);
            try {
                foreach (var pair in await _snapshot(cancellation))
                    if (resources.Count < 20) resources[pair.Key] = Sanitize(pair.Value, 500);
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                throw;
            } catch (Exception exception) { _log("Could not sample POS resources", exception); }
        }
        // The heartbeat field is null on event-only sends; its resources hold identity plus
        // sampled values, capped at 20 keys.
        using var request = new HttpRequestMessage(HttpMethod.Post, _config.TelemetryUrl(session.TenantId)) {
            Content = JsonContent.Create(new {
                events,
                heartbeat = heartbeat ? new { service = ProductIdentity.Slug, serviceVersion = _version,
                    serviceInstanceId = _identity["instance_id"], resources } : null
            })
        };
        // With no REST endpoint the token travels as a cookie, otherwise as a bearer header.
        if (_config.RestEndpoint is null)
            request.Headers.Add("Cookie", "sb_auth_mode=native_device; sb_access_token=" + session.AccessToken);
        else
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await _http.SendAsync(request, cancellation);
        // After a 401 the events stay queued and are retried once revalidation has run.
        if (response.StatusCode == HttpStatusCode.Unauthorized) _revalidate();
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest) {
            // Sent events are removed only while each is still at the head, by reference, because
            // Report may have evicted some during the request. A 400 also removes them, so a
            // refused batch is not resent.
            lock (_gate) foreach (var item in events) if (_queue.TryPeek(out var first) && ReferenceEquals(first, item)) _queue.Dequeue();
        }
        if (!response.IsSuccessStatusCode) _log($"POS telemetry answered {(int)response.StatusCode}", null);
        return response.IsSuccessStatusCode;
    }

    private async Task PumpAsync() {
        var nextHeartbeat = DateTimeOffset.MinValue;
        while (!_stopping.IsCancellationRequested) {
            try {
                // MinValue makes the first pass, and every pass after a failed heartbeat, send a
                // heartbeat again.
                var heartbeat = Interlocked.Exchange(ref _heartbeatRequested, 0) == 1 || _now() >= nextHeartbeat;
                if (heartbeat) nextHeartbeat = DateTimeOffset.MinValue;
                var accepted = await SendAsync(heartbeat, _stopping.Token);
                // An accepted heartbeat schedules the next one 60 to 65 seconds later.
                if (heartbeat && accepted) nextHeartbeat = _now().AddSeconds(60 + Random.Shared.Next(0, 6));
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
                var delay = TimeSpan.FromSeconds(accepted ? 15 : 30);
                var remaining = nextHeartbeat - _now();
                // The wait is 15 seconds after success or 30 after failure, shortened to the time
                // left before the next heartbeat; with 8 seconds left after success it waits 8.
                if (accepted && remaining > TimeSpan.Zero && remaining < delay) delay = remaining;
                var waiting = Task.Delay(delay, wait.Token);
                var wake = _wake.WaitAsync(wait.Token);
                await Task.WhenAny(waiting, wake);
                // The losing wait is cancelled and awaited, so no stale semaphore wait can consume
                // a later release.
                await wait.CancelAsync();
                try { await Task.WhenAll(waiting, wake); } catch (OperationCanceledException) { }
            } catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { break; }
            catch (Exception exception) { _log("Could not send POS telemetry", exception);
                // Other failures are logged, then a 30-second pause that stopping interrupts.
                try { await Task.Delay(TimeSpan.FromSeconds(30), _stopping.Token); } catch (OperationCanceledException) { break; } }
        }
    }

    public async ValueTask DisposeAsync() {
        await _stopping.CancelAsync();
        // The loop must finish before the token source and semaphore it uses are disposed.
        if (_pump is not null) await _pump;
        _stopping.Dispose();
        _wake.Dispose();
    }

    public static string Sanitize(string value, int limit) {
        // Input is capped at 10,000 characters; URLs, three-part dotted tokens, values after
        // credential keywords and runs of 60 or more token characters are then replaced, and the
        // result is cut to limit, so "password=abc" becomes "password [redacted]".
        value = value[..Math.Min(value.Length, 10_000)];
        value = Regex.Replace(value, @"https?://\S+", "[url]");
        value = Regex.Replace(value,
            @"\b[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]+\b", "[redacted]");
        value = Regex.Replace(value,
            @"(?i)\b(bearer|accessToken|refreshToken|deviceTokenProof|deviceBoardingPassphrase|password)\b[\s\""':=]+\S+", "$1 [redacted]");
        value = Regex.Replace(value, @"[A-Za-z0-9_+/=-]{60,}", "[redacted]");
        return value[..Math.Min(value.Length, limit)];
    }
}
