/*
 * Keeps the state of a live two-voice conversation, touched only on the UI thread. Each speaker's
 * recognizer updates arrive through Heard and are split into a settled line and a churning live
 * tail. They become scrollback Lines when a sentence ends or speech stops, and the words of voices
 * that ask questions also collect into a pending question. A recognizer endpoint or a pause timer
 * calls Paused, which fires that question through Ask once it is long enough; Ask streams the
 * answer in on a background task and posts every change back through _post. StartAsync and
 * StopAsync drive the listener and the idle and pause timers, and plan state and batched line
 * corrections are refreshed from the service around them.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Melrivan.Core;

/// <summary>
/// A conversation. Two ears (one per voice) feed one script; questions get
/// answered from what the conversation looked like at that moment.
/// </summary>
public sealed class InterviewSession
{
    // ---- Ears: one per voice ----------------------------------------------------------

    /// <summary>One per voice. Two pens on one page: one voice's in-flight line can
    /// never overwrite the other's. Recognizer pieces come with the time window they
    /// were heard in.</summary>
    sealed class Ear
    {
        public string LineFinal = "";                       // decided reading of the line in progress
        public string LiveText = "";                        // cached join of Live text
        public List<SpeechPiece> Live = [];                 // timed, churning pieces, not yet decided
        /// <summary>
        /// Pieces that started before this time were already used by a fired question and are left
        /// out of the next one; -1 lets every piece of a fresh stream count, including one starting
        /// at 0.
        /// </summary>
        public int FiredUpToMs = -1;                        // time up to which this voice has been fired
        public int LastMs;                                  // newest timestamp heard on this voice
        /// <summary>
        /// Settled text first, then the live tail, so one voice's meter shows the whole line in
        /// progress.
        /// </summary>
        public string Display => TextKit.Join(LineFinal, LiveText);
        public string MeaningBuf = "";                      // meaning of the line in progress
        public string MeaningLive = "";                     // ... and its unsettled tail
    }
    /// <summary>
    /// Both ears exist from construction, so lookups by Them or Me always succeed.
    /// </summary>
    readonly Dictionary<Speaker, Ear> _ears = new()
    {
        [Speaker.Them] = new Ear(),
        [Speaker.Me] = new Ear(),
    };
    /// <summary>
    /// Only pieces from voices that ask questions land here, and only those at or after their
    /// voice's FiredUpToMs; Fire, HelpMeNow, StartAsync and NewConversation empty it.
    /// </summary>
    string _pendingFinal = "";                              // recognized words not yet attributed to a question

    public SessionState State { get; private set; } = SessionState.Off;
    /// <summary>The words behind the current state, for the bar.</summary>
    public string StateMessage { get; private set; } = "";
    /// <summary>A live status line while starting or stopping.</summary>
    public string Status { get; private set; } = "";
    public List<Line> Lines { get; } = [];                  // scrollback
    public List<Answer> Answers { get; } = [];
    /// <summary>Index into Answers of the one shown. -1 when there are none.</summary>
    public int ShownIndex { get; private set; } = -1;
    /// <summary>
    /// Returns null whenever ShownIndex is out of range, so callers need no separate empty check.
    /// </summary>
    public Answer? Shown => ShownIndex >= 0 && ShownIndex < Answers.Count ? Answers[ShownIndex] : null;
    public PlanStatus? Plan { get; private set; }
    /// <summary>Answers left, when there are 10 or fewer, for a warning.</summary>
    public int? RunningLow => Plan is { TotalLeft: > 0 and <= 10 } p ? p.TotalLeft : null;
    /// <summary>
    /// False while the plan is unknown, so a failed status request never shows the out-of-answers
    /// state.
    /// </summary>
    public bool OutOfAnswers => Plan is { TotalLeft: <= 0 };
    public bool ListenLimitHit { get; private set; }
    /// <summary>Show the way to add answers / minutes: sales are open, and there's
    /// something to top up.</summary>
    public bool CanTopUp => Plan?.SalesOpen == true && (OutOfAnswers || ListenLimitHit && _listenUsedUp);
    /// <summary>Listening minutes left on the plan for the current stream setting
    /// (none with the plan unknown).</summary>
    public int? ListenMinutesLeft => Plan?.ListenMinutesLeft(_settings.HdStreams);
    /// <summary>
    /// Plan! holds because ListenMinutesLeft is non-null only with a plan; e.g. 9 minutes and some
    /// seconds left gives 9, while 12 minutes or no seconds left gives null.
    /// </summary>
    public int? ListenRunningLow =>
        ListenMinutesLeft is { } m && Plan!.ListenLeftSeconds > 0 && m < 10 ? m : null;
    public string PlanMessage { get; private set; } = "";

    public event Action? Changed;
    public event Action? PlanChanged;

    // ---- Listening + pauses -----------------------------------------------------------

    readonly IListener _listener;
    /// <summary>Runs a closure on the UI thread (the only thread that touches state).</summary>
    readonly Action<Action> _post;
    /// <summary>
    /// Each pause timer captures the generation it was armed with; an endpoint, HelpMeNow or a
    /// re-arm bumps this, so an older timer's callback finds a mismatch and does nothing.
    /// </summary>
    int _pauseGeneration;                                   // bumps on every new pause check: stale timers die
    Timer? _pauseTimer;                                     // re-armed whenever a voice is heard
    /// <summary>
    /// Together with _meSpokeSinceFire, lets Fire merge a quick follow-up into the previous answer.
    /// </summary>
    DateTime? _lastFireAt;                                  // when we last fired a question
    bool _meSpokeSinceFire;                                 // has Me spoken since then?
    /// <summary>
    /// Shared by Ask and NewConversation; cancelling it also makes late streamed pieces of the old
    /// answer be ignored.
    /// </summary>
    CancellationTokenSource? _answerCts;                    // cancels the answer in progress
    bool _listenUsedUp;

    public bool IsOn => State is SessionState.Starting or SessionState.Listening;

    public TimeSpan AutoPauseAfter { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan IdleCheckEvery { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Set only when a voice update carries speech, and compared by CheckIdle against
    /// AutoPauseAfter.
    /// </summary>
    DateTime _lastHeard;
    Timer? _idleTimer;
    CancellationTokenSource? _listenCts;                    // ends the ears' speech streams on stop
    /// <summary>
    /// On failure the old Plan is kept and only the message changes; both events are raised either
    /// way so the bar redraws.
    /// </summary>
    public async Task RefreshPlanAsync()
    {
        try { Plan = await _api.StatusAsync(); PlanMessage = ""; }
        catch (Exception e) { PlanMessage = Friendly(e); }
        PlanChanged?.Invoke(); Changed?.Invoke();
    }
    /// <summary>Add a key the user was given to buy an answer pack; returns success.</summary>
    public async Task<bool> ActivateAsync(string key)
    {
        try
        {
            // The "Activating…" message is published before the request so the user sees progress
            // while it runs.
            PlanMessage = "Activating…"; PlanChanged?.Invoke();
            Plan = await _api.ActivateAsync(key);
            // Plan is non-null here because the activation call returned it; the message includes
            // its summary.
            PlanMessage = $"Pack added. {Plan.Summary}.";
            PlanChanged?.Invoke(); Changed?.Invoke();
            return true;
        }
        catch (Exception e) { PlanMessage = Friendly(e); PlanChanged?.Invoke(); return false; }
    }
    /// <summary>Seed the shared plan from a screenshot — no request.</summary>
    public void SetPlanForPicture(PlanStatus p) { Plan = p; PlanChanged?.Invoke(); }
    /// <summary>
    /// Used for status, activation, answers, warm-up and line corrections.
    /// </summary>
    readonly MelrivanApi _api;
    readonly Settings _settings;
    /// <summary>Finalized lines are sent to the server for correction in batches, at most
    /// this often.</summary>
    public TimeSpan FixEvery { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Lines awaiting a correction pass; _fixScheduled makes sure at most one delayed SendFixes is
    /// pending at a time.
    /// </summary>
    readonly List<Line> _fixQueue = [];
    bool _fixScheduled;

    // ---- Actions ----------------------------------------------------------------------

    public InterviewSession(Settings settings, MelrivanApi api, IListener listener, Action<Action> post)
    { _settings = settings; _api = api; _listener = listener; _post = post; }

    /// <summary>What a voice is saying right now (for the picture to show both meters).</summary>
    public string LiveText(Speaker s) => _ears[s].Display;
    /// <summary>...and its meaning.</summary>
    public string LiveMeaning(Speaker s) { var e = _ears[s]; return (e.MeaningBuf + e.MeaningLive).Trim(); }

    /// <summary>
    /// Every state change ends in this, and the UI redraws from it.
    /// </summary>
    void Notify() => Changed?.Invoke();

    /// <summary>An error in words the user can act on.</summary>
    public static string Friendly(Exception e) => e switch
    {
        MelrivanException q => q.Message,
        HttpRequestException => "Can't reach Melrivan right now. Check your internet connection.",
        TaskCanceledException => "Melrivan took too long to respond. Check your internet connection.",
        _ => e.Message,
    };

    /// <summary>Start or pause listening.</summary>
    public void Toggle()
    {
        // Starting counts as on, so a press while connecting stops rather than starting twice.
        if (IsOn) { StopAsync(); return; }
        StartAsync();
    }

    // ---- Conversation -----------------------------------------------------------------

    /// <summary>Forget the scrollback, so the next answer starts a new chat — like
    /// opening a new chat window.</summary>
    public void NewConversation()
    {
        // Close the conversation, not just the screen: cancel an answer in progress and
        // forget what's pending, so a second interview can't fire words heard in the first.
        _answerCts?.Cancel();
        // ShownIndex goes back to -1 to match the now-empty Answers.
        Lines.Clear(); Answers.Clear(); ShownIndex = -1;
        _pendingFinal = "";
        foreach (var e in _ears.Values)
        {
            // FiredUpToMs jumps to the newest timestamp so words heard before the reset are never
            // part of the next question.
            e.LineFinal = ""; e.LiveText = ""; e.Live.Clear(); e.FiredUpToMs = e.LastMs;
            e.MeaningBuf = ""; e.MeaningLive = "";
        }
        Notify();
    }
    /// <summary>
    /// Them always asks; in practice mode Me's voice asks too, so its words feed questions.
    /// </summary>
    bool AsksQuestions(Speaker s) => s == Speaker.Them || _settings.Practice;

    /// <summary>Start listening to both voices.</summary>
    public async Task StartAsync()
    {
        // A second start while Starting or Listening is ignored.
        if (IsOn) return;
        State = SessionState.Starting;
        StateMessage = "";
        Status = "Connecting…";
        Notify();
        // A new start clears the limit flag; ShowProblem sets it again if the listener refuses for
        // the same reason.
        ListenLimitHit = false;
        var cts = _listenCts = new CancellationTokenSource();
        foreach (var (e, ear) in _ears)
        {
            // Leftover settled text from a previous run is saved as a line before the ears are
            // reset.
            CommitLine(ear, e, force: true);
            // FiredUpToMs -1 and LastMs 0 let every piece of the new speech stream count toward a
            // question.
            ear.Live.Clear(); ear.LiveText = ""; ear.FiredUpToMs = -1; ear.LastMs = 0;
        }
        _pendingFinal = "";
        // Progress only matters while connecting, so it is unhooked in the finally block whether
        // starting worked or not.
        _listener.Progress += OnListenerProgress;
        try
        {
            // The warm-up is started without waiting for it, so it runs alongside the listener's
            // start.
            _api.WarmUpAsync();
            // The recognizer and error callbacks are wrapped in _post so Heard and ListenerFailed
            // run on the UI thread, the only one that touches state.
            await _listener.StartAsync(_settings.ListenMic, (speaker, upd) => _post(() => Heard(speaker, upd)),
                err => _post(() => ListenerFailed(err)), cts.Token);
            // A stop pressed while connecting has already let the listener go and set Off.
            if (cts.IsCancellationRequested) return;
            State = SessionState.Listening;
            Status = _listener.Note ?? "";
            _lastHeard = DateTime.UtcNow;
            _idleTimer?.Dispose();
            // The first idle check comes one period after starting, then every IdleCheckEvery.
            _idleTimer = new Timer(_ => _post(CheckIdle), null, IdleCheckEvery, IdleCheckEvery);
            RefreshPlanAsync();
        }
        catch (Exception) when (cts.IsCancellationRequested) { }   // stopped while connecting
        catch (Exception e)
        {
            // The listener is stopped on failure so no half-started voice link stays open.
            await _listener.StopAsync();
            State = SessionState.Failed;
            ShowProblem(e);
            Status = "";
        }
        finally { _listener.Progress -= OnListenerProgress; }
        Notify();
    }

    /// <summary>Pause button; also stops automatically after AutoPauseAfter of silence.</summary>
    public async Task StopAsync()
    {
        // Both timers are disposed first so they stop firing during shutdown.
        _idleTimer?.Dispose(); _pauseTimer?.Dispose();
        // Cancelling ends the ears' speech streams before the listener itself is stopped.
        _listenCts?.Cancel();
        await _listener.StopAsync();
        // A forced commit saves any unfinished settled text as a line, even without a sentence
        // end.
        foreach (var (e, ear) in _ears) { CommitLine(ear, e, force: true); ear.Live.Clear(); ear.LiveText = ""; }
        State = SessionState.Off;
        Status = "";
        Notify();
        // The plan is refreshed after each stop, so listening minutes used show up.
        RefreshPlanAsync();
    }

    void ShowProblem(Exception e)
    {
        // Full text — it belongs on screen, not abbreviated.
        StateMessage = Friendly(e);
        // An out-of-answers error that carries a status also updates the shared plan.
        if (e is OutOfAnswersException { Status: { } st }) { Plan = st; PlanChanged?.Invoke(); }
        // The end of the paid minutes isn't a generic error — the paused state gets
        // its own message and a "buy more" button.
        if (e is ListenLimitException lim)
        {
            // UsedUp is kept so CanTopUp offers more minutes only when they are actually used up.
            ListenLimitHit = true; _listenUsedUp = lim.UsedUp;
            if (lim.Status != null) { Plan = lim.Status; PlanChanged?.Invoke(); }
        }
    }

    /// <summary>A voice's link failed: say so and stop, rather than leave "listening" on
    /// when nothing is.</summary>
    void ListenerFailed(Exception e) { if (IsOn) StopAsync().ContinueWith(_ => _post(() => { State = SessionState.Failed; ShowProblem(e); Notify(); })); }

    /// <summary>Nobody has spoken in a while: pause and say why.</summary>
    void CheckIdle()
    {
        // With the 10-minute default and a check every 15 seconds, a silence pauses within about
        // 15 seconds after it reaches 10 minutes.
        if (State != SessionState.Listening || DateTime.UtcNow - _lastHeard < AutoPauseAfter) return;
        StopAsync().ContinueWith(_ => _post(() =>
        {
            // Paused is set after the stop completes, overriding the Off that StopAsync sets, so
            // the bar can explain why.
            State = SessionState.Paused;
            StateMessage = $"Paused: nobody has talked for {AutoPauseAfter.TotalMinutes:0} minutes";
            Notify();
        }));
    }

    /// <summary>
    /// One update from a voice's recognizer: decided pieces join the line in progress
    /// (and, for a voice that asks, the pending question), live pieces replace the
    /// churning tail. An endpoint from a voice that asks is a pause right away; otherwise
    /// each change re-arms the pause check.
    /// </summary>
    public void Heard(Speaker speaker, SpeechUpdate update)
    {
        // Each voice has its own ear, so one speaker's update never touches the other's line in
        // progress.
        var ear = _ears[speaker];
        var liveBefore = ear.LiveText;
        bool asks = AsksQuestions(speaker);
        foreach (var piece in update.Finals)
        {
            // Decided pieces only ever append; the line is cleared by CommitLine.
            ear.LineFinal += piece.Text;
            ear.LastMs = Math.Max(ear.LastMs, piece.EndMs);
            // A piece joins the question only if it started at or after the last fire; e.g. with
            // FiredUpToMs 5000, a piece starting at 4800 was already answered and is dropped.
            // Non-word pieces are skipped until the question has words, so it never starts with
            // stray punctuation.
            if (asks && piece.StartMs >= ear.FiredUpToMs && (HasWords(_pendingFinal) || HasWords(piece.Text)))
                _pendingFinal += piece.Text;
        }
        // The live tail is replaced wholesale, since the recognizer resends all of its unsettled
        // pieces.
        ear.Live = update.Live.ToList();
        ear.LiveText = string.Concat(ear.Live.Select(p => p.Text)).Trim();
        foreach (var piece in ear.Live) ear.LastMs = Math.Max(ear.LastMs, piece.EndMs);
        // Pieces carry their own leading spaces, so the start of a new line is trimmed.
        ear.LineFinal = ear.LineFinal.TrimStart();
        bool meaningChanged = false;
        // Meaning arrives separately from text and is kept in its own buffers.
        if (update.MeaningFinal.Length > 0)
        {
            // Meaning that arrives after its line was written belongs to that line, if
            // it's still the last one.
            if (ear.LineFinal.Length == 0 && ear.LiveText.Length == 0 && update.Finals.Count == 0
                && Lines.LastOrDefault(l => l.Speaker == speaker) is { } last && ReferenceEquals(last, Lines[^1]))
                last.Meaning = (last.Meaning + update.MeaningFinal).Trim();
            else
                ear.MeaningBuf += update.MeaningFinal;
            meaningChanged = true;
        }
        // Only a change in the unsettled meaning counts, so identical repeats cause no redraw.
        if (update.MeaningLive != ear.MeaningLive) { ear.MeaningLive = update.MeaningLive; meaningChanged = true; }
        // Meaning-only updates don't count as being heard, so they never hold off the idle pause.
        if (update.Finals.Count > 0 || update.Live.Count > 0) _lastHeard = DateTime.UtcNow;
        // An endpoint from an asking voice settles the pause at once instead of waiting for the
        // timer.
        if (asks && update.Endpoint)
        {
            // The line is committed only when no live tail remains, since a tail means the words
            // aren't decided yet.
            if (ear.LiveText.Length == 0) CommitLine(ear, speaker, force: true);
            // Bumping the generation and disposing the timer stop an already armed check from
            // firing Paused a second time.
            _pauseGeneration++;
            _pauseTimer?.Dispose();
            Paused();
            return;
        }
        // With no new decided words and an unchanged tail there's nothing new, so the pause check
        // isn't re-armed; meaning updates alone must not delay it.
        if (update.Finals.Count == 0 && ear.LiveText == liveBefore)
        {
            if (meaningChanged) Notify();
            return;
        }
        // Without force, a line is committed only when it ends a sentence and nothing is still
        // churning.
        if (ear.LiveText.Length == 0) CommitLine(ear, speaker, force: false);
        // An asking voice re-arms the pause wait; otherwise a non-empty line marks that Me spoke,
        // which stops Fire from merging the next question.
        if (asks) SchedulePauseCheck();
        else if (ear.Display.Length > 0) _meSpokeSinceFire = true;
        Notify();
    }

    /// <summary>Queue a finalized line for a server correction pass, sent in batches
    /// every FixEvery.</summary>
    void QueueFix(Line line)
    {
        // Does nothing when corrections are off, so lines are never queued.
        if (!_settings.AiFix) return;
        _fixQueue.Add(line);
        if (_fixScheduled) return;
        _fixScheduled = true;
        // The batch goes out FixEvery after the first queued line, collecting the lines that
        // arrive meanwhile.
        Task.Delay(FixEvery).ContinueWith(_ => _post(SendFixes));
    }
    void SendFixes()
    {
        _fixScheduled = false;
        // At most 8 lines per request; any remainder gets another delayed send.
        var batch = _fixQueue.Take(8).ToList(); _fixQueue.RemoveRange(0, batch.Count);
        if (_fixQueue.Count > 0) { _fixScheduled = true; Task.Delay(FixEvery).ContinueWith(_ => _post(SendFixes)); }
        // Lines cleared by NewConversation are no longer in Lines and are dropped.
        batch = batch.Where(l => Lines.Contains(l)).ToList();  // dropped conversations fix nothing
        if (batch.Count == 0) return;
        var i = Lines.IndexOf(batch[0]);
        var mode = _settings.ConvMode;
        var before = Lines.Skip(Math.Max(0, i - 6)).Take(i - Math.Max(0, i - 6))
            .Select(l => (l.Speaker == Speaker.Them ? mode.OtherLabel : "Me") + ": " + l.Text).ToList();
        // The call notes and vocabulary go along: recognition errors are mostly about names.
        var terms = string.Join(", ", _settings.SpeechTerms.Take(60));
        // Empty parts are left out, so with no call notes and no terms the context is an empty
        // string.
        string context = string.Join("\n", new[]
        {
            _settings.CallText.Trim(),
            terms.Length > 0 ? "Names and terms that may come up: " + terms : "",
        }.Where(t => t.Length > 0));
        // Ids and texts are copied on the UI thread before the request leaves it.
        var items = batch.Select(l => (id: l.Id, text: l.Text)).ToList();
        _ = Task.Run(async () =>
        {
            var fixedLines = await _api.FixLinesAsync(items, before, context, mode.Code);
            // A null result changes nothing, and the lines stay unmarked.
            if (fixedLines == null) return;
            _post(() =>
            {
                bool changed = false;
                foreach (var l in batch)
                {
                    // Every line of the batch is marked fixed, even one the server didn't return.
                    l.Fixed = true;
                    // Only a non-empty text that differs replaces the line.
                    if (fixedLines.TryGetValue(l.Id, out var t) && t.Trim() is { Length: > 0 } f && f != l.Text) { l.Text = f; changed = true; }
                }
                if (changed) Notify();
            });
        });
    }

    /// <summary>A line is final once nothing about it can still change: a complete
    /// thought from its speaker (sentence end), or a forced commit.</summary>
    void CommitLine(Ear ear, Speaker speaker, bool force)
    {
        var text = ear.LineFinal.Trim();
        if (text.Length == 0) return;
        // Text with no letters or digits is dropped rather than saved as a line.
        if (!HasWords(text)) { ear.LineFinal = ""; return; }   // a silence is not a line
        // Forced commits (speech ending) flush whatever is there.
        bool sentenceEnd = text.EndsWith('.') || text.EndsWith('?') || text.EndsWith('!') || text.EndsWith('。') || text.EndsWith('？') || text.EndsWith('！');
        // E.g. "so tell me about" stays open until it ends with a sentence mark or is forced.
        if (!force && !sentenceEnd) return;
        // The line takes the meaning gathered with it, and both buffers are cleared together.
        var line = new Line(speaker, text) { Meaning = ear.MeaningBuf.Trim() };
        Lines.Add(line);
        QueueFix(line);  // the server reviews it
        ear.LineFinal = ""; ear.MeaningBuf = "";
    }
    /// <summary>We judge the speaker done once nothing new has been heard for
    /// PauseSeconds.</summary>
    void SchedulePauseCheck()
    {
        // The generation is captured so only the newest timer can call Paused.
        var gen = ++_pauseGeneration;
        _pauseTimer?.Dispose();
        // A one-shot timer: its period is infinite, so it fires once after PauseSeconds.
        _pauseTimer = new Timer(_ => _post(() => { if (gen == _pauseGeneration) Paused(); }),
            null, TimeSpan.FromSeconds(_settings.PauseSeconds), Timeout.InfiniteTimeSpan);
    }
    /// <summary>
    /// Used as "has at least one letter or digit".
    /// </summary>
    static bool HasWords(string s) => s.Any(char.IsLetterOrDigit);
    /// <summary>The heard question: the decided words not yet fired, plus each asking
    /// voice's live pieces that started after its last fire; the voices joined.</summary>
    string PendingQuestion()
    {
        var p = _pendingFinal;
        foreach (var s in new[] { Speaker.Them, Speaker.Me })
        {
            if (!AsksQuestions(s)) continue;
            var ear = _ears[s];
            // Only live pieces that started at or after the voice's last fire are added, so
            // churning words from an answered question don't return.
            p = TextKit.Join(p, string.Concat(ear.Live.Where(pc => pc.StartMs >= ear.FiredUpToMs).Select(pc => pc.Text)));
        }
        p = p.Trim();
        // Leading punctuation left over from the previous sentence — strip it.
        int i = 0; while (i < p.Length && !char.IsLetterOrDigit(p[i]) && p[i] != '"' && p[i] != '\'' && p[i] != '¿' && p[i] != '¡') i++;
        // Text with no words gives an empty question.
        return HasWords(p) ? p[i..].Trim() : "";
    }

    /// <summary>A pause is an opportunity, not an assumption that a question was asked:
    /// if the unfired words are too short to be a question, nothing is answered.</summary>
    void Paused()
    {
        // Lines with no live tail are committed by force, since the pause ends them.
        foreach (var (s, e) in _ears) if (e.LiveText.Length == 0) CommitLine(e, s, force: true);
        // With auto-answer off or not listening, a pause only commits lines.
        if (!_settings.AutoAnswer || State != SessionState.Listening) { Notify(); return; }
        var q = PendingQuestion();  // the words no answer has used yet = the latest question
        // A question of fewer than 3 by TextKit.QuestionSize is left pending and is not answered.
        if (TextKit.QuestionSize(q) >= 3) Fire(q); else Notify();
    }

    void Fire(string question)
    {
        // Every voice is marked fired up to its newest timestamp, so these words won't be reused.
        foreach (var e in _ears.Values) e.FiredUpToMs = e.LastMs;
        _pendingFinal = "";
        var asked = question;
        bool extend = false;
        // A follow-up within 4 seconds, with Me silent since, extends the last heard answer; e.g.
        // firing at 10:00:00 and again at 10:00:03 joins both questions and replaces that answer.
        if (_lastFireAt is { } at && (DateTime.UtcNow - at).TotalSeconds < 4 && !_meSpokeSinceFire
            && Answers.LastOrDefault() is { Source: Answer.Kind.Heard, IsNoQuestion: false } last)
        { asked = TextKit.Join(last.Question, question); extend = true; }
        // The merge window restarts with each fire.
        _lastFireAt = DateTime.UtcNow; _meSpokeSinceFire = false;
        Ask(asked, Answer.Kind.Heard, replacingLast: extend);
    }

    /// <summary>Echo of a clip being played (no answer — nothing was asked).</summary>
    public void ClipPlayed(string name)
    {
        // Clips are only echoed while listening.
        if (!IsOn) return;
        Lines.Add(new Line(Speaker.Me, "▶ " + name));
        Notify();
    }

    /// <summary>Answer-now / Help button: a typed question is answered as is; with nothing
    /// typed, help with what's being said now.</summary>
    public void AnswerNow(string? typed)
    {
        // A typed question is answered as written, trimmed, and marked as typed.
        if (!TextKit.IsBlank(typed)) { Ask(typed!.Trim(), Answer.Kind.Typed, false, AskKind.Answer); return; }
        HelpMeNow();
    }

    /// <summary>Regenerate the shown answer: the same thing again — with any angle it
    /// came from (help, prep, the recap).</summary>
    public void Regenerate()
    {
        if (Shown is not { } current) return;
        // An angle takes precedence over the answer's kind, so an angled help or prep is
        // regenerated with its angle.
        if (!TextKit.IsBlank(current.Angle)) { AskAngle(current.Angle); return; }
        switch (current.Ask)
        {
            case AskKind.Help: HelpMeNow(); break;
            case AskKind.Prep: PrepCard(); break;
            case AskKind.Recap: Recap(); break;
            // Plain answers are asked again with the same question and source.
            default: Ask(current.Question, current.Source, false); break;
        }
    }

    /// <summary>Answer the shown question again from the picked angle.</summary>
    public void AskAngle(string angle)
    {
        if (Shown is not { } current) return;
        // The same transcript, earlier answers and prompt are rebuilt as for the original, with
        // the angle instruction appended.
        var recent = RecentTranscript(current.Question);
        bool help = current.Ask == AskKind.Help;
        var earlier = Prompt.EarlierAnswers(Answers, current.Id, current.Question);
        var user = help
            ? Prompt.HelpMessage(recent, current.Question, earlier)
            : Prompt.UserMessage(recent, current.Question, _settings.Detailed, _settings.ConvMode, earlier);
        Ask(current.Question, current.Source, false, help ? AskKind.Help : AskKind.Answer,
            user + "\n\nAnswer it this way: " + angle + "." + AngleHint(current, angle), angle);
    }

    /// <summary>Asks for fresh angles other than the picked one, offering the previous
    /// answer's other angles and its own direction.</summary>
    public static string AngleHint(Answer previous, string picked)
    {
        // E.g. with angles A, B and C and B picked, the hint offers A, C and the previous answer's
        // own angle or direction.
        var others = HiddenLines.Angles(previous.Text).Where(x => x != picked).ToList();
        others.Add(TextKit.IsBlank(previous.Angle) ? "the direction of the previous answer" : previous.Angle);
        return " Still end with an [[angles]] line of 2–3 other directions, not \"" + picked + "\". Consider: " + string.Join(", ", others) + ".";
    }

    /// <summary>Help with what's being said now: takes the unfired words as the question.</summary>
    public void HelpMeNow()
    {
        // Bumping the generation makes a pause check already armed for these words do nothing.
        _pauseGeneration++;
        // Read before FiredUpToMs moves, because PendingQuestion filters by it.
        var question = PendingQuestion();
        foreach (var e in _ears.Values) e.FiredUpToMs = e.LastMs;
        _pendingFinal = "";
        var recent = RecentTranscript(question);
        // With no pending words, a fixed question stands in and help works from the transcript
        // alone.
        Ask(TextKit.IsBlank(question) ? "What should I say now?" : question, Answer.Kind.Heard, false, AskKind.Help,
            Prompt.HelpMessage(recent, question, Prompt.EarlierAnswers(Answers, null, null)));
    }

    /// <summary>A preparation card for the conversation's mode.</summary>
    public void PrepCard()
    {
        // Prep cards are typed requests that carry their own prompt.
        Ask("Prep for this " + _settings.ConvMode.Title.ToLowerInvariant() + " conversation", Answer.Kind.Typed, false,
            AskKind.Prep, Prompt.PrepMessage());
    }

    /// <summary>
    /// A recap needs at least two lines.
    /// </summary>
    public bool CanRecap => Lines.Count >= 2;
    /// <summary>Offer a recap once listening is off, if there's none yet.</summary>
    public bool OfferRecap =>
        State is SessionState.Off or SessionState.Paused && CanRecap && !Answers.Any(a => a.Ask == AskKind.Recap);

    public void Recap()
    {
        // Also guards the Regenerate path.
        if (!CanRecap) return;
        Ask("Recap of this conversation", Answer.Kind.Typed, false, AskKind.Recap, Prompt.RecapMessage(FullTranscript()));
    }

    /// <summary>Start an answer (replacing any in progress) and stream it in.</summary>
    void Ask(string question, Answer.Kind source, bool replacingLast, AskKind kind = AskKind.Answer, string? user = null, string angle = "")
    {
        // Any answer in progress is cancelled before the new one starts.
        _answerCts?.Cancel();
        // The local cts is captured so callbacks of an older answer check their own, cancelled
        // token.
        var cts = _answerCts = new CancellationTokenSource();
        var answer = new Answer
        {
            Question = question, Source = source, Ask = kind, Angle = angle,
            Limit = AskKinds.IsCard(kind) ? 0 : _settings.ReplyLimit,
        };
        // Used by Fire's merge: the extended question takes the last answer's place.
        if (replacingLast && Answers.Count > 0) Answers[^1] = answer;
        else
        {
            // A "no question" answer gives way to the next one.
            if (Answers.LastOrDefault() is { IsNoQuestion: true }) Answers.RemoveAt(Answers.Count - 1);
            // A trailing "no question" answer is removed first, so it gives way to this one.
            Answers.Add(answer);
        }
        // The newest answer is always shown.
        ShownIndex = Answers.Count - 1;
        Notify();
        // Earlier answers exclude this one's id; callers pass their own message when they need a
        // different prompt.
        user ??= Prompt.UserMessage(RecentTranscript(question), question, _settings.Detailed, _settings.ConvMode,
            Prompt.EarlierAnswers(Answers, answer.Id, null));
        // Settings are read on the UI thread before the work moves to a background task.
        var profile = _settings.Profile;
        var limit = AskKinds.IsCard(kind) ? 0 : _settings.ReplyLimit;
        var mode = _settings.Mode;
        var translate = _settings.TranslateTo;
        _ = Task.Run(async () =>
        {
            try
            {
                var left = await _api.AnswerAsync(profile, user, limit, delta => _post(() =>
                {
                    // Deltas that arrive after this answer is replaced or cancelled are ignored.
                    if (cts.IsCancellationRequested) return;
                    // Set once, at the first delta, as seconds since the answer started.
                    answer.FirstWordSeconds ??= (DateTime.UtcNow - answer.StartedAt).TotalSeconds;
                    answer.Text += delta;
                    Notify();
                }), cts.Token, mode, kind, translate);
                _post(() =>
                {
                    answer.Done = true;
                    Notify();
                    // A reported count that differs from the plan's triggers a full plan refresh.
                    if (left is { } l && l != Plan?.TotalLeft) RefreshPlanAsync();
                });
            }
            // A replaced or cancelled answer keeps what it got, and stops showing as in progress.
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { _post(() => { answer.Done = true; Notify(); }); }
            catch (Exception e)
            {
                _post(() =>
                {
                    answer.Done = true;
                    answer.Error = Friendly(e);
                    // Out-of-answers marks the answer and updates the plan from the error's
                    // status.
                    if (e is OutOfAnswersException outOfAnswers)
                    {
                        answer.OutOfAnswers = true;
                        if (outOfAnswers.Status != null) { Plan = outOfAnswers.Status; PlanChanged?.Invoke(); }
                    }
                    Notify();
                });
            }
        });
    }

    /// <summary>The latest part of the conversation, without the question's own lines at
    /// the end; capped in size and line count.</summary>
    string RecentTranscript(string question)
    {
        var rows = new List<string>();
        int size = 0;
        bool skipping = true;
        for (int i = Lines.Count - 1; i >= 0; i--)
        {
            var l = Lines[i];
            // Trailing Them lines whose text is in the question are skipped, since the question
            // already carries them; skipping stops at the first line that isn't.
            if (skipping && l.Speaker == Speaker.Them && question.Contains(l.Text)) continue;
            skipping = false;
            var row = (l.Speaker == Speaker.Them ? _settings.ConvMode.OtherLabel + ": " : "Me: ") + l.Text;
            size += row.Length;
            // Stops at 8000 characters or 60 rows; the row that overflows is not added.
            if (size > 8000 || rows.Count >= 60) break;
            rows.Add(row);
        }
        // Rows were gathered newest first and are put back in order.
        rows.Reverse();
        return string.Join("\n", rows);
    }

    /// <summary>The conversation for a recap, newest part kept when it's too long.</summary>
    string FullTranscript()
    {
        var rows = new List<string>();
        int size = 0;
        for (int i = Lines.Count - 1; i >= 0; i--)
        {
            var row = (Lines[i].Speaker == Speaker.Them ? "Them: " : "Me: ") + Lines[i].Text;
            // One extra character per row for the newline; past 30000 the oldest rows are dropped.
            size += row.Length + 1;
            if (size > 30000) break;
            rows.Add(row);
        }
        rows.Reverse();
        return string.Join("\n", rows);
    }

    /// <summary>Show a restored card for a screenshot: its lines, the other voice's live
    /// words, the answer and the plan.</summary>
    public void ShowForPicture(IEnumerable<Line> lines, string themLive, Answer answer, PlanStatus plan)
    {
        // Sets state directly for a picture, with no listener or request.
        Lines.AddRange(lines);
        _ears[Speaker.Them].LiveText = themLive;
        Answers.Add(answer);
        ShownIndex = Answers.Count - 1;
        State = SessionState.Listening;
        Plan = plan;
        Notify();
    }

    /// <summary>
    /// Both stop at the ends, so ShownIndex stays within Answers.
    /// </summary>
    public void ShowPrevious() { if (ShownIndex > 0) { ShownIndex--; Notify(); } }
    public void ShowNext() { if (ShownIndex < Answers.Count - 1) { ShownIndex++; Notify(); } }

    /// <summary>The conversation as text, for export.</summary>
    public string TranscriptText() =>
        string.Join("\n", Lines.Select(l => (l.Speaker == Speaker.Them ? _settings.ConvMode.OtherLabel + ": " : "Me: ") + l.Text));
    /// <summary>
    /// Progress text only shows while starting; a late message after that is ignored.
    /// </summary>
    void OnListenerProgress(string text) => _post(() => { if (State == SessionState.Starting) { Status = text; Notify(); } });
}
