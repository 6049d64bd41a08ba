/*
 * Connects a device authentication session to a host window by turning each session state into a
 * token sync, an optional onboarding navigation and a SessionChanged event. Every publication runs
 * through PublishSessionAsync, which hops onto the synchronization context captured at
 * construction. A one-slot semaphore then serializes it, and it compares the session against the
 * last snapshot it pushed. Startup either authenticates directly or waits until session events
 * settle into a destination. Logout raises a resetting flag that suppresses publication until the
 * identity is gone, then publishes exactly once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using NorveRio.DeviceAuth;

namespace NorveRio.Pos.Desktop.Auth
{
    /// <summary>
    /// Implemented by the window; every call from this class goes through OnUiThreadAsync.
    /// </summary>
    public interface IAuthHost
    {
        Task NavigateAsync(string url);
        Task SyncAccessTokenAsync(string accessToken);
    }

    /// <summary>
    /// Retry is returned when startup authentication fails or is cancelled and the session is not
    /// awaiting boarding.
    /// </summary>
    public enum StartupDestination { App, DeviceOnboarding, Retry }

    public sealed class AuthCoordinator : IDisposable
    {
        private readonly AppConfig _config;
        private readonly IDeviceKeyStore _keys;
        private readonly IAuthHost _host;
        private readonly Action<string, Exception> _log;
        private readonly Action<string, Dictionary<string, string>> _diagnostic;
        private readonly Action _beforeIdentityReset;
        /// <summary>
        /// Captured from the constructing thread; when it is null, OnUiThreadAsync runs work
        /// directly on the caller's thread.
        /// </summary>
        private readonly SynchronizationContext _uiThread = SynchronizationContext.Current;
        /// <summary>
        /// Keeps one publication in flight, so comparing and committing the published snapshot
        /// never interleaves across awaits.
        /// </summary>
        private readonly SemaphoreSlim _publication = new(1);
        private readonly DeviceAuthSession _session;
        /// <summary>
        /// Until the first publication, the token is synced and SessionChanged is raised regardless
        /// of the snapshot values.
        /// </summary>
        private bool _hasPublished;
        private string _publishedToken;
        private bool _publishedAwaitingBoarding;
        private volatile bool _disposed;
        /// <summary>
        /// True only while LogOutAsync runs; publications return early and onboarding navigation is
        /// skipped.
        /// </summary>
        private volatile bool _identityResetting;

        public AuthCoordinator(AppConfig config, DeviceAuthClient device, IDeviceKeyStore keys, IAuthHost host,
            Action<string, Exception> log = null,
            Action<string, Dictionary<string, string>> diagnostic = null,
            Action beforeIdentityReset = null)
        {
            _config = config;
            _keys = keys;
            _host = host;
            _log = log;
            _diagnostic = diagnostic;
            _beforeIdentityReset = beforeIdentityReset;
            _session = new DeviceAuthSession(device, log);
            _session.SessionChanged += OnSessionChanged;
            _session.Authenticated += OnAuthenticated;
        }

        public string AccessToken => _session.AccessToken;
        public TimeSpan? NextRefreshDelay => _session.NextRefreshDelay;
        public event Action SessionChanged;
        public event Action Authenticated;

        /// <summary>
        /// Transient DeviceAuthExceptions and other failures propagate to the caller. A
        /// non-transient rejection is swallowed, and the session state left behind is then
        /// published.
        /// </summary>
        public async Task EnsureValidAccessTokenAsync()
        {
            var rejected = false;
            try
            {
                // While awaiting boarding this only navigates and returns, without authenticating
                // or publishing.
                if (_session.AwaitingBoarding) { if (!_identityResetting) await OnUiThreadAsync(() => _host.NavigateAsync(_config.AppUrl("/device_onboarding"))); return; }
                await _session.AuthenticateAsync();
                await PublishSessionAsync();
            }
            catch (DeviceAuthException e) when (!e.IsTransient)
            {
                rejected = true;
            }
            if (rejected) await PublishSessionAsync();
        }

        /// <summary>
        /// The flag is set first so publications triggered by ClearAsync are skipped. The finally
        /// block clears it and publishes once, even if clearing the session or deleting the key
        /// throws.
        /// </summary>
        public async Task LogOutAsync()
        {
            _identityResetting = true;
            try
            {
                _beforeIdentityReset?.Invoke();
                await _session.ClearAsync(true);
                _keys.DeleteKey();
            }
            finally
            {
                _identityResetting = false;
                await PublishSessionAsync();
            }
        }

        /// The enrollment exchange has already committed the manager's designation.
        /// Hand the resulting fresh evidence to the shared renewal actor and navigate
        /// only after its success has been published; no second manager exchange occurs.
        public async Task CompleteDeviceOnboardingAsync(string accessToken)
        {
            _session.AdoptToken(accessToken);
            _session.Resume();
            await PublishSessionAsync();
        }

        public async Task<StartupDestination> RunStartupAsync()
        {
            // The host adopts its persisted session synchronously at construction,
            // but a background renewal may have rotated the refresh credential while
            // the window was being prepared. Re-check that same session on the host
            // thread before the shared renewal actor decides what startup needs.
            await OnUiThreadAsync(() => _host.SyncAccessTokenAsync(null));
            try
            {
                await EnsureValidAccessTokenAsync();
            }
            catch (OperationCanceledException)
            {
                // Shutdown can win while an earlier session-synchronization step is
                // retrying. Leave the host in a deliberate destination rather than
                // leaking cancellation into startup or load a protected page by timeout.
                return _session.AwaitingBoarding
                    ? StartupDestination.DeviceOnboarding : StartupDestination.Retry;
            }
            catch (Exception e)
            {
                // A transient failure leaves local evidence in place for the shared
                // renewal actor; starting an unrelated timed retry here would create a
                // second authority for the same startup condition.
                _log?.Invoke("Startup authentication failed; waiting for the shared session to retry", e);
                return StartupDestination.Retry;
            }
            // Authentication succeeded, but the session may still require onboarding rather than
            // the app.
            return _session.AwaitingBoarding ? StartupDestination.DeviceOnboarding : StartupDestination.App;
        }

        public async Task<StartupDestination> WaitForStartupAsync(CancellationToken cancellation)
        {
            // Settle may run inside the session's event raise; asynchronous continuations keep the
            // awaiting code off that call stack.
            var ready = new TaskCompletionSource<StartupDestination>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Settle()
            {
                // The first condition met wins, because later TrySetResult calls are ignored; with
                // neither condition met the wait continues.
                if (_session.AwaitingBoarding) ready.TrySetResult(StartupDestination.DeviceOnboarding);
                else if (_session.ValidAccessToken != null) ready.TrySetResult(StartupDestination.App);
            }
            // Subscribing before the first Settle call means a change between the check and the
            // subscription is not missed.
            _session.SessionChanged += Settle;
            try
            {
                Settle();
                // Cancellation throws from here, and the finally block still detaches the handler.
                var destination = await ready.Task.WaitAsync(cancellation);
                // Publishes before returning, so the host holds the current token for the chosen
                // destination.
                await PublishSessionAsync();
                return destination;
            }
            finally { _session.SessionChanged -= Settle; }
        }

        public void RequestRevalidation() => _session.RequestRevalidation();
        /// <summary>
        /// Fire-and-forget; failures are logged by RunBackground rather than thrown.
        /// </summary>
        public void RecheckFreshness() => RunBackground(RecheckFreshnessAsync);

        public async Task RecheckFreshnessAsync()
        {
            await _session.RecheckFreshnessAsync();
            await PublishSessionAsync();
        }

        public void Suspend() => _session.Suspend();
        public void Resume() => _session.Resume();

        public void Dispose()
        {
            // Set before detaching, so publications already queued or waiting on the semaphore
            // return without touching the host.
            _disposed = true;
            _session.SessionChanged -= OnSessionChanged;
            _session.Authenticated -= OnAuthenticated;
            _session.Dispose();
        }

        /// <summary>
        /// Session events may arrive on any thread; PublishSessionAsync does its own marshalling to
        /// the UI context.
        /// </summary>
        private void OnSessionChanged() => RunBackground(PublishSessionAsync);

        private void OnAuthenticated(TimeSpan duration)
        {
            Authenticated?.Invoke();
            _diagnostic?.Invoke("pos.auth.authenticated", new Dictionary<string, string>
            {
                ["duration_ms"] = ((long)duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
            });
        }

        /// <summary>
        /// Being async void, it must catch everything, or an exception would surface on the
        /// synchronization context; every failure is logged with the same message.
        /// </summary>
        private async void RunBackground(Func<Task> work)
        {
            try { await work(); }
            catch (Exception e) { _log?.Invoke("Publishing authentication state to the POS window failed", e); }
        }

        private Task PublishSessionAsync()
        {
            return OnUiThreadAsync(async () =>
            {
                await _publication.WaitAsync();
                try
                {
                    if (_disposed || _identityResetting) return;
                    var token = _session.AccessToken;
                    var awaitingBoarding = _session.AwaitingBoarding;
                    // A change in the boarding flag alone does not resync the token.
                    if (!_hasPublished || _publishedToken != token) await _host.SyncAccessTokenAsync(token);
                    var changed = !_hasPublished || _publishedToken != token || _publishedAwaitingBoarding != awaitingBoarding;
                    // Commit the snapshot before asynchronous UI work can observe a later
                    // real state change; otherwise an older onboarding navigation can resume
                    // after completion and overwrite the newly adopted session decision.
                    var navigateOnboarding = awaitingBoarding && (!_hasPublished || !_publishedAwaitingBoarding);
                    _publishedToken = token;
                    _publishedAwaitingBoarding = awaitingBoarding;
                    _hasPublished = true;
                    if (navigateOnboarding) await _host.NavigateAsync(_config.AppUrl("/device_onboarding"));
                    // Raised on the UI context after any navigation, and only when the token or
                    // boarding flag differs from the previous snapshot.
                    if (changed) SessionChanged?.Invoke();
                }
                finally
                {
                    // Releasing in finally keeps a host failure from blocking every later
                    // publication.
                    _publication.Release();
                }
            });
        }

        private Task OnUiThreadAsync(Func<Task> work)
        {
            // Runs inline when no context was captured or the caller is already on it, which
            // avoids queuing work behind itself.
            if (_uiThread is null || SynchronizationContext.Current == _uiThread) return work();
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Exceptions from the posted work are carried into the returned task instead of
            // escaping on the UI context.
            _uiThread.Post(async _ =>
            {
                try { await work(); completed.TrySetResult(); }
                catch (Exception e) { completed.TrySetException(e); }
            }, null);
            return completed.Task;
        }
    }
}
