/*
 * Keeps one speech-to-text session alive across consecutive recognition connections. Each
 * connection is opened with a ticket from MelrivanApi. A one-shot timer fires shortly before that
 * ticket expires, and HandoverAsync then opens the next connection, swaps it in under _lock, and
 * only afterwards closes the old one and hands its ticket back. Append forwards audio to whichever
 * slice is current, and every update from a slice is shifted by that slice's offset on the shared
 * stopwatch before it reaches the callback. StartAsync must run before any audio is forwarded.
 * Once StopAsync sets _stopping, every timer, ended event and pending handover bails out.
 */
using System.Diagnostics;
using System.Linq;

namespace Melrivan.Core;

/// <summary>
/// One continuous speech-to-text session made out of consecutive recognition connections.
///
/// The channel holds one stream at a time and, shortly before the current ticket runs out,
/// opens the next one and only then lets go of the old one. The microphone is switched across
/// at once, and each connection's timings are shifted onto the channel's own clock.
///
/// Every connection is asked for the same language for the lifetime of the channel.
/// </summary>
public sealed class SpeechChannel : ISpeechChannel
{
    /// <summary>
    /// One connection with its ticket session and expiry; Closed stops it from being closed or
    /// handed back twice and lets late events from it be ignored.
    /// </summary>
    private sealed class Slice(ISpeechStream stream, string session, DateTime endsAt)
    {
        public readonly ISpeechStream Stream = stream;
        public readonly string Session = session;
        public readonly DateTime EndsAt = endsAt;

        // How far into the session this slice began. Whatever the connection counts from
        // zero is shifted by this before anyone is told about it.
        public int OffsetMs;
        public bool Closed;
    }

    private readonly MelrivanApi _api;
    private readonly Func<ISpeechStream> _newStream;
    private readonly string _language;
    private readonly IReadOnlyList<string> _terms;
    private readonly Action<SpeechUpdate> _onUpdate;
    private readonly Action<Exception> _onFailed;
    private readonly Stopwatch _clock = new();
    private readonly object _lock = new();

    /// <summary>
    /// The only slice that receives audio and whose end can trigger a handover; read and written
    /// under _lock.
    /// </summary>
    private Slice? _current;
    /// <summary>
    /// Disposed and replaced by ScheduleHandover each time a connection opens.
    /// </summary>
    private System.Threading.Timer? _handoverTimer;
    /// <summary>
    /// Read from timer and event threads without the lock, hence volatile; once set to true it is
    /// never reset.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Changed with Interlocked because handovers run on timer threads.
    /// </summary>
    private int _handovers;

    /// How long before a ticket runs out the next one is arranged.
    public TimeSpan HandoverLead { get; set; } = TimeSpan.FromSeconds(20);

    /// How long to wait before trying again after a handover failed.
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// How many times the session has been handed from one connection to the next so far.
    public int Handovers => _handovers;

    public SpeechChannel(MelrivanApi api, Func<ISpeechStream> newStream, string language,
        IReadOnlyList<string> terms, Action<SpeechUpdate> onUpdate, Action<Exception> onFailed)
    {
        _api = api;
        _newStream = newStream;
        _language = language;
        _terms = terms;
        _onUpdate = onUpdate;
        _onFailed = onFailed;
    }

    /// <summary>Opens the first ticket and connection, and arranges the rest.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The clock starts before the first ticket is requested, so even the first slice gets the
        // time spent connecting as its offset.
        _clock.Start();
        var slice = await OpenAsync(ct);
        // The slice becomes current only after its connection is running; until then Append drops
        // audio. A StopAsync that ran while it was opening has it closed instead, under the same
        // lock that StopAsync clears the current slice under.
        bool started;
        lock (_lock) { started = !_stopping; if (started) _current = slice; }
        if (!started) await CloseAsync(slice);
    }

    /// <summary>
    /// Audio goes to whichever connection is current. The switch over happens behind one lock,
    /// so the last samples of one connection and the first of the next come in order.
    /// </summary>
    public void Append(byte[] pcm)
    {
        Slice? current;
        // Only the reference is read under the lock and the append happens outside it; a null
        // slice, before StartAsync finishes or after StopAsync, drops the buffer.
        lock (_lock) current = _current;
        current?.Stream.Append(pcm);
    }

    private async Task<Slice> OpenAsync(CancellationToken ct)
    {
        var token = await _api.SpeechTokenAsync(ct);
        // A ticket with no lifetime gets EndsAt of DateTime.MaxValue and no handover timer; with
        // 60 seconds, EndsAt is 60 s after the ticket arrived.
        var endsAt = token.Seconds is { } s ? DateTime.UtcNow.AddSeconds(s) : DateTime.MaxValue;
        var stream = _newStream();
        var slice = new Slice(stream, token.Session, endsAt);

        // The handler reads slice.OffsetMs each time an update fires, not when it is attached, so
        // it picks up the value set below.
        stream.Updated += u => _onUpdate(Shift(u, slice.OffsetMs));
        // Ended events from slices that are no longer current are filtered out in SliceEnded.
        stream.Ended += reason => SliceEnded(slice, reason);

        try
        {
            await stream.StartAsync(token, _language, _terms, ct);
        }
        catch
        {
            // The microphone never touched this stream; the ticket is handed back.
            slice.Closed = true;
            await stream.DisposeAsync();
            // The hand-back is not awaited, so the start failure is rethrown without waiting on
            // the release call.
            _ = HandBack(slice.Session);
            throw;
        }
        // The channel time at which this connection starts counting from zero; e.g. at an offset
        // of 295000 ms, a phrase the connection reports at 1200 ms becomes 296200 ms.
        slice.OffsetMs = (int)_clock.ElapsedMilliseconds;
        ScheduleHandover(token.Seconds);
        return slice;
    }

    /// <summary>
    /// One connection counts its audio from zero; its timings are shifted onto the channel's
    /// own clock before they leave this channel.
    /// </summary>
    private static SpeechUpdate Shift(SpeechUpdate u, int offset)
    {
        if (offset == 0) return u;
        // Final and live phrases are both shifted; the endpoint flag and both meaning texts are
        // carried across unchanged.
        return new SpeechUpdate(u.Finals.Select(p => p with { StartMs = p.StartMs + offset, EndMs = p.EndMs + offset }).ToList(),
            u.Live.Select(p => p with { StartMs = p.StartMs + offset, EndMs = p.EndMs + offset }).ToList(),
            u.Endpoint) { MeaningFinal = u.MeaningFinal, MeaningLive = u.MeaningLive };
    }

    private void ScheduleHandover(int? seconds)
    {
        _handoverTimer?.Dispose();
        // A null or non-positive lifetime leaves no timer, so such a connection is replaced only
        // when it ends on its own.
        if (seconds is not > 0) return;
        // The lead is capped at a quarter of the ticket's life: 60 s gives min(20, 15) = 15 s and
        // a timer at 45 s, while 300 s gives 20 s and a timer at 280 s.
        var lead = TimeSpan.FromSeconds(Math.Min(HandoverLead.TotalSeconds, seconds.Value / 4.0));
        var due = TimeSpan.FromSeconds(seconds.Value) - lead;
        // One-shot timer: the period is infinite, and each new connection schedules its own.
        _handoverTimer = new System.Threading.Timer(_ => _ = HandoverAsync(), null, 
            due < TimeSpan.Zero ? TimeSpan.Zero : due, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private async Task HandoverAsync()
    {
        // A handover can be started by the timer or by SliceEnded, possibly after StopAsync has
        // begun.
        if (_stopping) return;
        Slice? old;
        lock (_lock) old = _current;
        try
        {
            // The next connection is fully open before the old one is touched, so audio keeps
            // flowing into the old one meanwhile.
            var next = await OpenAsync(CancellationToken.None);
            // StopAsync, or another handover of the same slice, may have run while this connection
            // was opening; it is then closed and its ticket handed back instead of being made
            // current. The check and the swap share the lock that StopAsync clears the slice under.
            bool swapped;
            lock (_lock) { swapped = !_stopping && ReferenceEquals(_current, old); if (swapped) _current = next; }
            if (!swapped) { await CloseAsync(next); return; }
            Interlocked.Increment(ref _handovers);
            // Only now is the connection being replaced allowed to go.
            if (old is not null) await CloseAsync(old);
        }
        catch (ListenLimitException ex)
        {
            // A listening limit is reported at once and never retried.
            if (!_stopping) _onFailed(ex);
        }
        catch (Exception ex)
        {
            if (_stopping) return;
            // While the old connection is still up there is still time to try again before it
            // drops; otherwise the failure is reported.
            if (old is { Closed: false } && DateTime.UtcNow + RetryDelay < old.EndsAt)
            {
                // With RetryDelay at 5 s and the old ticket 12 s from expiry, a retry is
                // scheduled; at 4 s from expiry the failure is reported instead. A ticket with no
                // lifetime always qualifies.
                _handoverTimer = new System.Threading.Timer(_ => _ = HandoverAsync(), null, RetryDelay,
                    System.Threading.Timeout.InfiniteTimeSpan);
                return;
            }
            _onFailed(ex);
        }
    }

    private void SliceEnded(Slice slice, string? reason)
    {
        Slice? current;
        lock (_lock) current = _current;
        // Events from closed or superseded slices, or during shutdown, are ignored, so closing the
        // old connection after a handover triggers nothing.
        if (_stopping || slice.Closed || !ReferenceEquals(slice, current)) return;
        if (reason is not null)
        {
            // A reason means the connection ended abnormally; it is reported and no new connection
            // is opened.
            _onFailed(new MelrivanException(reason));
            return;
        }
        // Ended on its own with audio still coming: open the next connection.
        _ = HandoverAsync();
    }

    private async Task CloseAsync(Slice slice)
    {
        // Closed makes a second call a no-op.
        if (slice.Closed) return;
        slice.Closed = true;
        // Stop and dispose errors are swallowed so the ticket is still handed back.
        try { await slice.Stream.StopAsync(); } catch { }
        try { await slice.Stream.DisposeAsync(); } catch { }
        await HandBack(slice.Session);
    }

    /// <summary>
    /// Hands a ticket back once its connection is let go of.
    /// </summary>
    private async Task HandBack(string? session)
    {
        // A blank session has nothing to hand back, and a failing release call is ignored.
        if (session.IsBlank()) return;
        try { await _api.SpeechStopAsync(session); } catch { }
    }

    public async Task StopAsync()
    {
        // Set first so any handover or ended event racing with shutdown returns without opening or
        // reporting anything.
        _stopping = true;
        _handoverTimer?.Dispose();
        Slice? current;
        // Clearing the current slice under the lock makes Append drop audio from here on.
        lock (_lock) { current = _current; _current = null; }
        if (current is not null) await CloseAsync(current);
    }
}
