using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace NorveRio.DeviceAuth;

/// <summary>
/// The device's sign-in session: proves possession of the enrolled key on every launch, keeps the
/// access token in memory only, and renews it before it expires. One exchange runs at a time and
/// every caller shares it.
/// </summary>
public sealed class DeviceAuthSession(DeviceAuthClient client, Action<string, Exception>? log = null) : IDisposable
{
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LongestRetryDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LongestRenewalMargin = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private Task? _exchange;
    private Timer? _timer;
    private TimeSpan _retryDelay = FirstRetryDelay;
    private bool _suspended;
    private bool _disposed;

    public string? AccessToken { get; private set; }
    public bool AwaitingBoarding { get; private set; }
    /// <summary>When the scheduled renewal or retry runs, counted from when it was scheduled.</summary>
    public TimeSpan? NextRefreshDelay { get; private set; }

    /// <summary>The access token while it has not expired.</summary>
    public string? ValidAccessToken => AccessToken is { } token && !(ExpiresAt(token) <= DateTimeOffset.UtcNow) ? token : null;

    public event Action? SessionChanged;
    /// <summary>Raised with the length of each successful exchange.</summary>
    public event Action<TimeSpan>? Authenticated;

    public Task AuthenticateAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var exchange = _exchange ?? RunExchangeAsync();
            // An exchange that failed at once has finished, and cleared _exchange, before it could be stored.
            _exchange = exchange.IsCompleted ? null : exchange;
            return exchange;
        }
    }

    private async Task RunExchangeAsync()
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var token = await Task.Run(() => client.ExchangeAsync()).ConfigureAwait(false);
            lock (_gate)
            {
                AccessToken = token;
                AwaitingBoarding = token is null;
                _retryDelay = FirstRetryDelay;
                ScheduleRenewal();
            }
            if (token is not null) { Authenticated?.Invoke(watch.Elapsed); }
            SessionChanged?.Invoke();
        }
        catch (DeviceAuthException e) when (!e.IsTransient)
        {
            lock (_gate) { AccessToken = null; AwaitingBoarding = true; Cancel(); }
            SessionChanged?.Invoke();
            throw;
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                Schedule(_retryDelay);
                _retryDelay = TimeSpan.FromTicks(Math.Min(_retryDelay.Ticks * 2, LongestRetryDelay.Ticks));
            }
            if (e is DeviceAuthException) { throw; }
            throw new DeviceAuthException("Device sign-in failed; it is retried later.", true, e);
        }
        finally
        {
            lock (_gate) { _exchange = null; }
        }
    }

    /// <summary>Ends the session; <paramref name="awaitBoarding"/> says whether the device now needs boarding.</summary>
    public async Task ClearAsync(bool awaitBoarding)
    {
        Task? running;
        lock (_gate) { running = _exchange; }
        if (running is not null)
        {
            try { await running.ConfigureAwait(false); } catch (Exception e) { log?.Invoke("Sign-in ended while the session was cleared", e); }
        }
        lock (_gate)
        {
            Cancel();
            AccessToken = null;
            AwaitingBoarding = awaitBoarding;
        }
        SessionChanged?.Invoke();
    }

    /// <summary>Takes a token the web app obtained by enrolling the device.</summary>
    public void AdoptToken(string accessToken)
    {
        lock (_gate)
        {
            AccessToken = accessToken;
            AwaitingBoarding = false;
            ScheduleRenewal();
        }
        SessionChanged?.Invoke();
    }

    public void Suspend()
    {
        lock (_gate) { _suspended = true; Cancel(); }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _suspended = false;
            // Without a token, and not awaiting boarding, the pending retry is scheduled again.
            if (AccessToken is null && !AwaitingBoarding) { Schedule(_retryDelay); } else { ScheduleRenewal(); }
        }
    }

    /// <summary>The server turned the token down: renew at once.</summary>
    public void RequestRevalidation() => RenewInBackground();

    /// <summary>Renews now when the token is missing, expired or due; a device awaiting boarding has nothing to renew.</summary>
    public Task RecheckFreshnessAsync()
    {
        lock (_gate)
        {
            if (AwaitingBoarding || (AccessToken is { } token && RenewalDelay(token) > TimeSpan.Zero)) { return Task.CompletedTask; }
        }
        return AuthenticateAsync();
    }

    public void Dispose()
    {
        lock (_gate) { _disposed = true; Cancel(); }
    }

    private void RenewInBackground()
    {
        lock (_gate) { if (_disposed) { return; } }
        AuthenticateAsync().ContinueWith(
            failed => log?.Invoke("Renewing the device session failed", failed.Exception!.GetBaseException()),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    // Callers hold _gate.
    private void ScheduleRenewal()
    {
        if (AccessToken is null) { Cancel(); return; }
        Schedule(RenewalDelay(AccessToken));
    }

    private void Schedule(TimeSpan delay)
    {
        Cancel();
        if (_suspended || _disposed || delay == Timeout.InfiniteTimeSpan) { return; }
        if (delay < TimeSpan.Zero) { delay = TimeSpan.Zero; }
        NextRefreshDelay = delay;
        _timer = new Timer(_ => RenewInBackground(), null, delay, Timeout.InfiniteTimeSpan);
    }

    private void Cancel()
    {
        _timer?.Dispose();
        _timer = null;
        NextRefreshDelay = null;
    }

    /// <summary>Renewal runs a quarter of the remaining lifetime, at most five minutes, before expiry.</summary>
    private static TimeSpan RenewalDelay(string token)
    {
        if (ExpiresAt(token) is not { } expires) { return Timeout.InfiniteTimeSpan; }
        var remaining = expires - DateTimeOffset.UtcNow;
        var margin = TimeSpan.FromTicks(Math.Min(remaining.Ticks / 4, LongestRenewalMargin.Ticks));
        return remaining - margin;
    }

    /// <summary>The JWT's exp claim; null when the token carries none or cannot be read.</summary>
    private static DateTimeOffset? ExpiresAt(string token) =>
        Claims(token) is { } claims && claims.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    /// <summary>The JWT's claims, unverified; null when the token cannot be read.</summary>
    public static JsonElement? Claims(string token)
    {
        try
        {
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return claims.RootElement.Clone();
        }
        catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException)
        {
            return null;
        }
    }
}
