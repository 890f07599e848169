using System.Collections.Generic;
namespace LightVoice.Services;

/// <summary>
/// One long poll per cycle carries everything the desktop app needs: messages,
/// presence, WebRTC signals and voice-roster changes.
///
/// Runs on a background task and raises events; the UI thread decides what to apply,
/// so nothing here touches WPF objects.
/// </summary>
public sealed class RealtimeClient : IDisposable
{
    private readonly ApiClient _api;
    private readonly Action<Action> _toUi;

    // Nudge may arrive while a poll is in flight and before the bounded wait has
    // exposed a token. The flag wakes the loop immediately, and the gate makes
    // cancel/dispose races consistent across both fields.
    private bool _nudgePending;
    private readonly object _pollGate = new();
    private CancellationTokenSource? _loopCts;
    private CancellationTokenSource? _pollCts;
    private Task? _loopTask;

    private long _sinceMsg;
    private long _sinceSig;
    private int _consecutiveErrors;

    // Voice state reported to the server with each poll.
    private volatile bool _inVoice;
    private volatile bool _muted;
    private volatile bool _deafened;
    private volatile bool _speaking;

    /// <summary>Current room while connected; 0 in the idle loop.</summary>
    public int ChannelId { get; private set; }

    /// <summary>
    /// IsRunning is false after Stop, since the task reference is cleared.
    /// </summary>
    public bool IsRunning => _loopTask is { IsCompleted: false };

    public event Action<List<Models.Message>>? MessagesReceived;
    public event Action<List<Models.SignalIn>>? SignalsReceived;

    /// <summary>
    /// Fired when a poll carries the member roster, together with the typing list.
    /// Listeners should update targeted UI pieces rather than re-render the whole sidebar.
    /// </summary>
    public event Action<List<Models.Member>, List<int>>? RosterUpdated;

    /// <summary>Online or offline as seen by the poll loop. The UI uses this for the
    /// offline banner.</summary>
    public event Action<bool, string?>? ConnectionChanged;

    public RealtimeClient(ApiClient api, Action<Action> toUi)
    {
        _api = api;
        _toUi = toUi;
    }

    /// <summary>Starts the background loop that keeps signals flowing.</summary>
    public void Start(int channelId, long sinceMsg = 0)
    {
        // A client runs only one loop; Start always tears down the previous one first.
        Stop();
        ChannelId = channelId;
        _sinceMsg = sinceMsg;
        _sinceSig = 0;
        _consecutiveErrors = 0;
        _connected = false;
        _loopCts = new CancellationTokenSource();
        // The token is captured before Task.Run so a later Start, which replaces _loopCts, cannot
        // affect this loop.
        var ct = _loopCts.Token;
        _loopTask = Task.Run(() => LoopAsync(ct), ct);
        Log.Info($"Realtime connection open for chat {channelId}");
    }

    public void Stop()
    {
        try { _loopCts?.Cancel(); } catch { }
        lock (_pollGate)
        {
            // Clearing the flag keeps a nudge aimed at the old loop from cancelling the next
            // loop's first poll.
            _nudgePending = false;
            try { _pollCts?.Cancel(); } catch { }
        }
        // The cancelled loop is waited for, so it cannot write its cursors, poll source or results
        // over those of the loop that Start begins next.
        try { _loopTask?.Wait(); } catch (AggregateException) { }
        _loopCts?.Dispose();
        _loopCts = null;
        _loopTask = null;
        // 0 means "not in a room".
        ChannelId = 0;
    }

    /// <summary>Restart the wait now. Call after sending a message so the recipient's
    /// client is not left waiting for its own timeout to come round.</summary>
    public void Nudge()
    {
        lock (_pollGate)
        {
            _nudgePending = true;
            try { _pollCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    public void SetVoiceState(bool inVoice, bool muted, bool deafened)
    {
        var changed = _inVoice != inVoice || _muted != muted || _deafened != deafened;
        _inVoice = inVoice;
        _muted = muted;
        _deafened = deafened;
        // A join/leave/mute change is worth an immediate tick - the other side is
        // waiting on it and would otherwise wait out the long poll.
        if (changed) Nudge();
    }

    public void SetSpeaking(bool speaking) => _speaking = speaking;

    private async Task LoopAsync(CancellationToken ct)
    {
        // A poll's results reach the UI only while this loop has not been stopped.
        void ToUiWhileRunning(Action action) => _toUi(() => { if (!ct.IsCancellationRequested) action(); });

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The previous source is disposed outside the gate, so Nudge may hit a disposed
                // source; it catches ObjectDisposedException for that.
                _pollCts?.Dispose();
                _pollCts = new CancellationTokenSource();
                // Honour a nudge that landed while the previous poll was in flight
                // rather than waiting out a full interval first.
                lock (_pollGate) { if (_nudgePending) { _nudgePending = false; _pollCts.Cancel(); } }
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _pollCts.Token);
                Models.PollResult poll;
                try
                {
                    // Voice status rides up on this exact request rather than a second one.
                    poll = await _api.PollAsync(
                        ChannelId,
                        _sinceMsg,
                        _sinceSig,
                        _inVoice, _muted, _deafened, _speaking,
                        wait: true,
                        linked.Token);
                    _consecutiveErrors = 0;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the poll was cancelled, by a nudge: re-poll at once with no backoff and
                    // no error count.
                    continue;
                }
                catch (OperationCanceledException)
                {
                    // The loop itself was cancelled by Stop, so it ends.
                    return;
                }
                catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.RequestTimeout)
                {
                    // 408 is the normal end of an empty long poll. It is not counted as an error
                    // and does not show the offline banner.
                    _consecutiveErrors = 0;
                    continue;
                }
                catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The UI is told the client is offline, and the loop ends with no retry.
                    _toUi(() => ConnectionChanged?.Invoke(false, ex.Message));
                    return;
                }
                catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Forbidden)
                {
                    // Membership revoked while polling (role change, removal). The chat is
                    // gone, so stop polling.
                    return;
                }
                catch (Exception ex)
                {
                    await HandleErrorAsync(ex.Message, ct);
                    continue;
                }

                // Math.Max keeps the cursors from ever moving backwards if a reply carries an
                // older sequence.
                _sinceMsg = Math.Max(_sinceMsg, poll.MsgSeq);
                _sinceSig = Math.Max(_sinceSig, poll.SigSeq);

                // Mark online once per outage so the banner appears only when state changes.
                if (!_connected)
                {
                    _connected = true;
                    _toUi(() => ConnectionChanged?.Invoke(true, null));
                }

                // Each lambda captures this poll, so the UI receives these exact lists even after
                // the loop moves on.
                if (poll.Messages.Count > 0)
                    ToUiWhileRunning(() => MessagesReceived?.Invoke(poll.Messages));
                if (poll.Signals.Count > 0)
                    ToUiWhileRunning(() => SignalsReceived?.Invoke(poll.Signals));
                // Null Members means the roster was not included. Typing defaults to an empty list
                // so listeners never see null.
                if (poll.Members != null)
                    ToUiWhileRunning(() => RosterUpdated?.Invoke(poll.Members, poll.Typing ?? new List<int>()));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // This catches failures outside the request itself, such as in dispatching to the
                // UI. These back off like poll errors.
                await HandleErrorAsync(ex.Message, ct);
            }
        }
    }

    private bool _connected;

    /// <summary>
    /// A failed poll no longer looks permanent. Losing the network for even one
    /// cycle used to leave the chat frozen until someone restarted the app. Now the
    /// outage is reported, announced, and retried on its own.
    /// </summary>
    private async Task HandleErrorAsync(string message, CancellationToken ct)
    {
        _consecutiveErrors++;
        // The offline event fires once per outage, not on every failed retry.
        if (_connected)
        {
            _connected = false;
            _toUi(() => ConnectionChanged?.Invoke(false, message));
        }

        // 1s, 2s, 4s, 8s, then capped. A dead server must not be hammered.
        var delayMs = Math.Min(15000, 1000 * (int)Math.Pow(2, Math.Min(4, _consecutiveErrors - 1)));
        // Only the first three failures and every tenth one are logged, so a long outage does not
        // flood the log.
        if (_consecutiveErrors <= 3 || _consecutiveErrors % 10 == 0)
            Log.Warn($"Poll failed ({_consecutiveErrors}x): {message}. Retrying in {delayMs} ms.");
        // Cancellation during the delay is swallowed; the loop condition then ends the loop.
        try { await Task.Delay(delayMs, ct); } catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        Stop();
        _pollCts?.Dispose();
    }
}
