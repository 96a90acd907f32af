/*
 * Drives InterviewSession the way the program does. Each session gets a fresh StandIn server, a
 * MelrivanApi with its own in-memory secrets, and a post callback that runs work under one lock
 * standing for the UI thread; tests that call session methods directly take the same lock. The
 * listener is either a WavListener playing a generated call file or a QuietListener that hears
 * only what Hear injects. Answers, fixes and state changes arrive asynchronously, so Until polls
 * every 20 ms and throws on timeout. DisposeAsync stops the server and removes the temp folder.
 */
using Melrivan.Core;
using Melrivan.Example;
using MelrivanServer;

namespace Melrivan.Core.Tests;

/// InterviewSession as the program drives it: a listener feeding it speech, the service behind it.
public sealed class SessionTests : IAsyncLifetime
{
    /// <summary>
    /// The lock plays the UI thread: posted work and direct calls never overlap.
    /// </summary>
    readonly object _ui = new();
    readonly string _folder = Path.Combine(Path.GetTempPath(), "melrivan-session-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set by SessionAsync; DisposeAsync checks for null because it may never have been set.
    /// </summary>
    StandIn _server = null!;

    public Task InitializeAsync() { Directory.CreateDirectory(_folder); return Task.CompletedTask; }

    public async Task DisposeAsync()
    {
        if (_server is not null) await _server.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch { }
    }

    /// A session on the stand-in service, posting onto one "UI thread" as the program does.
    async Task<InterviewSession> SessionAsync(Settings settings, IListener? listener = null, StandInOptions? options = null)
    {
        _server = await StandIn.StartAsync(options);
        var api = new MelrivanApi(_server.Address, new MemorySecrets());
        // FixEvery is 50 ms so line fixes land within the tests' waits.
        return new InterviewSession(settings, api, listener ?? new WavListener(api, settings, Wav(3)), a => { lock (_ui) a(); })
        { FixEvery = TimeSpan.FromMilliseconds(50) };
    }

    /// A call whose other side says some words, each a loud stretch, then falls silent.
    string Wav(int words)
    {
        // 4800 zero samples are 0.3 s of silence at 16 kHz. Each word is 6400 samples (0.4 s) of
        // sine followed by a 4000-sample (0.25 s) gap, and 24000 samples (1.5 s) of silence close
        // the call.
        var samples = new List<short>(new short[4800]);
        for (var w = 0; w < words; w++)
        {
            // An 8000-amplitude sine has an RMS of about 0.17 of full scale, above the loudness
            // rule's 0.05.
            samples.AddRange(Enumerable.Range(0, 6400).Select(i => (short)(8000 * Math.Sin(i * 0.17))));
            samples.AddRange(new short[4000]);
        }
        samples.AddRange(new short[24000]);
        var data = samples.SelectMany(BitConverter.GetBytes).ToArray();
        var path = Path.Combine(_folder, "call.wav");
        using var w8 = new BinaryWriter(File.Create(path));
        // A 44-byte RIFF header: the size is 36 plus the data, then a 16-byte fmt chunk with PCM
        // format 1, mono, 16000 Hz, a byte rate of 32000, a block align of 2 and 16 bits.
        w8.Write("RIFF"u8); w8.Write(36 + data.Length); w8.Write("WAVEfmt "u8);
        w8.Write(16); w8.Write((short)1); w8.Write((short)1); w8.Write(16000); w8.Write(32000); w8.Write((short)2); w8.Write((short)16);
        w8.Write("data"u8); w8.Write(data.Length); w8.Write(data);
        return path;
    }

    internal static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }

    void Hear(InterviewSession session, Speaker who, string text, bool endpoint = true, int atMs = 0)
    {
        // Injects one final piece from atMs to atMs+500 under the UI lock, as a posted listener
        // callback would run.
        lock (_ui) session.Heard(who, new SpeechUpdate([new SpeechPiece(text, atMs, atMs + 500, true)], [], endpoint));
    }

    [Fact]
    public async Task HeardQuestionIsAnsweredOnThePauseAndItsLineFixed()
    {
        // The three words of Wav(3) are expected to come out as these call terms.
        var settings = new Settings { CallText = "Explain Kubernetes Rollouts" };
        var session = await SessionAsync(settings);
        await session.StartAsync();
        Assert.Equal(SessionState.Listening, session.State);

        // Waits for exactly one answer, finished.
        await Until(() => session.Answers is [{ Done: true }]);
        var answer = session.Answers[0];
        Assert.Equal(Answer.Kind.Heard, answer.Source);
        // A busy machine may hear one loud stretch as two words; the call's terms still come first, in order.
        Assert.StartsWith("Explain Kubernetes Rollouts", answer.Question);
        Assert.StartsWith($"**On \"{answer.Question}\":**", answer.Text);
        Assert.NotNull(answer.FirstWordSeconds);
        await Until(() => session.Lines is [{ Fixed: true }]);
        Assert.Equal(answer.Question, session.Lines[0].Text);

        // A misheard name on a finished line comes back spelled as the call's terms have it.
        Hear(session, Speaker.Me, " we roll out kubernetes weekly.", endpoint: false);
        await Until(() => session.Lines.Count == 2 && session.Lines[1].Fixed);
        Assert.Equal("we roll out Kubernetes weekly.", session.Lines[1].Text);

        await session.StopAsync();
        Assert.Equal(SessionState.Off, session.State);
        // The plan is refreshed after the stop and shows one answer spent, 5 down to 4.
        await Until(() => session.Plan?.TotalLeft == 4);
        Assert.True(session.OfferRecap);
    }

    [Fact]
    public async Task AnswerNowHelpPrepRecapAgainAngleAndNewConversation()
    {
        var settings = new Settings { Cv = "Led the Kubernetes migration.", Mode = "meeting" };
        // Twenty free answers, because this test asks six times.
        var session = await SessionAsync(settings, options: new StandInOptions { FreeAnswers = 20 });
        async Task<Answer> Latest() { await Until(() => session.Shown is { Done: true }); return session.Shown!; }

        // Typed text is trimmed before it becomes the question.
        session.AnswerNow("  Why did you move clusters?  ");
        var typed = await Latest();
        Assert.Equal((Answer.Kind.Typed, AskKind.Answer, "Why did you move clusters?"), (typed.Source, typed.Ask, typed.Question));
        var angles = HiddenLines.Angles(typed.Text);
        Assert.NotEmpty(angles);

        // The angle keeps the question but, once hidden lines are stripped, gives different text.
        lock (_ui) session.AskAngle(angles[0]);
        var angled = await Latest();
        Assert.Equal(angles[0], angled.Angle);
        Assert.Equal(typed.Question, angled.Question);
        Assert.NotEqual(HiddenLines.Strip(typed.Text), HiddenLines.Strip(angled.Text));
        lock (_ui) session.Regenerate();
        Assert.Equal(angles[0], (await Latest()).Angle);              // again, from the same angle

        Hear(session, Speaker.Them, " So what about the budget for next year", endpoint: false);
        // An empty AnswerNow asks for help on the last line heard from Them.
        lock (_ui) session.AnswerNow("");
        var help = await Latest();
        Assert.Equal((AskKind.Help, "So what about the budget for next year"), (help.Ask, help.Question));

        lock (_ui) session.PrepCard();
        var prep = await Latest();
        // The prep question names the mode, and its text uses the CV.
        Assert.Equal((AskKind.Prep, "Prep for this meeting conversation"), (prep.Ask, prep.Question));
        Assert.Contains("CV", prep.Text);

        // Recap is not offered at this point; a line from each side is added before one is asked
        // for.
        Assert.False(session.CanRecap);
        Hear(session, Speaker.Me, " We can cut it by ten percent.", endpoint: false);
        Hear(session, Speaker.Them, " Fine, send me the plan.", endpoint: false);
        lock (_ui) session.Recap();
        Assert.Equal(AskKind.Recap, (await Latest()).Ask);
        // Six answers: typed, angle, again, help, prep and recap.
        Assert.Equal(6, session.Answers.Count);
        // Two steps back from the recap pass the prep and land on help.
        lock (_ui) { session.ShowPrevious(); session.ShowPrevious(); }
        Assert.Equal(AskKind.Help, session.Shown!.Ask);

        lock (_ui) session.NewConversation();
        Assert.Empty(session.Lines);
        Assert.Null(session.Shown);
        Assert.False(session.OfferRecap);
    }

    [Fact]
    public async Task PausesFireLongEnoughQuestionsFromAskingVoicesOnly()
    {
        var settings = new Settings();
        var session = await SessionAsync(settings, new QuietListener());
        await session.StartAsync();

        // "Why?" alone gets no answer, but it is kept and joins the next question, as the assert
        // after it shows.
        Hear(session, Speaker.Them, " Why?");                         // too short to be a question
        Assert.Empty(session.Answers);
        // Outside practice, questions from Me start no answer.
        Hear(session, Speaker.Me, " What do you think about it?");    // Me doesn't ask outside practice
        Assert.Empty(session.Answers);
        Hear(session, Speaker.Them, " Tell me about your team.", atMs: 1000);
        Assert.Equal("Why? Tell me about your team.", session.Answers.Single().Question);
        await Until(() => session.Shown is { Done: true });

        settings.Practice = true;
        Hear(session, Speaker.Me, " How do you handle conflict?", atMs: 2000);
        Assert.EndsWith("How do you handle conflict?", session.Answers[^1].Question);
        await Until(() => session.Shown is { Done: true });

        // With AutoAnswer off, lines are still recorded but no answer starts.
        settings.AutoAnswer = false;
        var asked = session.Answers.Count;
        Hear(session, Speaker.Them, " What is your biggest weakness?", atMs: 3000);
        Assert.Equal(asked, session.Answers.Count);
        Assert.Equal("What is your biggest weakness?", session.Lines[^1].Text);
        await session.StopAsync();
    }

    [Fact]
    public async Task NoQuestionGivesWayAndAQuickFollowUpJoinsTheLastQuestion()
    {
        var session = await SessionAsync(new Settings(), new QuietListener());
        await session.StartAsync();
        Hear(session, Speaker.Them, " Our office moved to Berlin.");
        await Until(() => session.Shown is { Done: true });
        // A statement still gets an answer, marked IsNoQuestion.
        Assert.True(session.Shown!.IsNoQuestion);

        Hear(session, Speaker.Them, " What would you change first?", atMs: 1000);
        Assert.Equal("What would you change first?", session.Answers.Single().Question);
        // A follow-up a second later joins the last question instead of starting a new answer.
        Hear(session, Speaker.Them, " And how soon, really?", atMs: 2000);
        var joined = session.Answers.Single();
        Assert.Equal("What would you change first? And how soon, really?", joined.Question);
        await Until(() => joined.Done);
        Assert.False(joined.IsNoQuestion);
    }

    [Fact]
    public async Task RunningOutMarksTheAnswerAndThePlan()
    {
        var session = await SessionAsync(new Settings(), new QuietListener(), new StandInOptions { FreeAnswers = 0 });
        session.AnswerNow("What should I ask them?");
        await Until(() => session.Shown is { Done: true });
        var answer = session.Shown!;
        Assert.True(answer.OutOfAnswers);
        // The answer's error is the plan's OutMessage.
        Assert.Equal(session.Plan!.OutMessage, answer.Error);
        Assert.True(session.OutOfAnswers);
        // No packs are on sale, so there is no top-up.
        Assert.False(session.CanTopUp);                                 // no packs on sale

        // An unknown key returns false and sets PlanMessage, and the plan stays at zero.
        Assert.False(await session.ActivateAsync("MELRIVAN-KEY"));
        Assert.NotEqual("", session.PlanMessage);
        Assert.Equal(0, session.Plan.TotalLeft);
    }

    [Fact]
    public async Task ListeningLimitStopsTheStartAndSaysWhy()
    {
        var settings = new Settings { CallText = "Explain Kubernetes Rollouts" };
        // With no listening time, StartAsync doesn't throw; the session ends Failed and the limit
        // is flagged.
        var session = await SessionAsync(settings, options: new StandInOptions { FreeListenSeconds = 0 });
        await session.StartAsync();
        Assert.Equal(SessionState.Failed, session.State);
        Assert.True(session.ListenLimitHit);
        Assert.NotEqual("", session.StateMessage);
        Assert.Equal(0, session.Plan!.ListenLeftSeconds);
        Assert.False(session.CanTopUp);
    }

    [Fact]
    public async Task ListeningThatRunsOutMidCallEndsWithTheLimitAtTheHandover()
    {
        // Two seconds of listening is enough to start; the session then fails once the time is
        // used up.
        var session = await SessionAsync(new Settings(), options: new StandInOptions { FreeListenSeconds = 2 });
        await session.StartAsync();
        Assert.Equal(SessionState.Listening, session.State);

        await Until(() => session.State == SessionState.Failed);
        Assert.True(session.ListenLimitHit);
        Assert.Equal("Your listening time is used up.", session.StateMessage);
        Assert.Equal(0, session.Plan!.ListenLeftSeconds);
    }

    [Fact]
    public async Task PlanBarsFollowWhatIsLeft()
    {
        var settings = new Settings { ListenMic = true, MicLanguage = "ja" };
        var session = await SessionAsync(settings, new QuietListener(), new StandInOptions { FreeListenSeconds = 550 });
        await session.RefreshPlanAsync();
        // 550 s shared by two online streams is 275 s, which floors to 4 minutes; with the mic off
        // it is 9.
        Assert.Equal(5, session.RunningLow);
        Assert.Equal(4, session.ListenRunningLow);                     // two online streams share it
        settings.ListenMic = false;
        Assert.Equal(9, session.ListenRunningLow);
    }

    [Fact]
    public async Task SilenceAutoPausesAndAFailingListenerIsShown()
    {
        var listener = new QuietListener();
        var session = await SessionAsync(new Settings(), listener);
        // A short pause and a short check interval let auto-pause happen within the test.
        session.AutoPauseAfter = TimeSpan.FromMilliseconds(100);
        session.IdleCheckEvery = TimeSpan.FromMilliseconds(50);
        await session.StartAsync();
        await Until(() => session.State == SessionState.Paused);
        Assert.StartsWith("Paused: nobody has talked", session.StateMessage);

        session.AutoPauseAfter = TimeSpan.FromHours(1);
        await session.StartAsync();
        // A listener failure ends the session Failed with the exception's message.
        listener.Fail(new MelrivanException("The call audio stopped."));
        await Until(() => session.State == SessionState.Failed);
        Assert.Equal("The call audio stopped.", session.StateMessage);

        // A press while connecting stops it for good, however the listener's start then ends.
        var connecting = new TaskCompletionSource();
        // Connecting is left open, so StartAsync stays in Starting. Toggle then turns the session
        // off, and finishing the connect later doesn't start it again.
        listener.Connecting = connecting.Task;
        var starting = session.StartAsync();
        Assert.Equal(SessionState.Starting, session.State);
        session.Toggle();
        await Until(() => session.State == SessionState.Off);
        connecting.SetResult();
        await starting;
        Assert.Equal(SessionState.Off, session.State);
    }

    /// A listener that starts (once Connecting ends) and hears nothing by itself.
    sealed class QuietListener : IListener
    {
        /// <summary>
        /// Kept so Fail can report a failure after the start.
        /// </summary>
        Action<Exception>? _failed;
        public Task Connecting { get; set; } = Task.CompletedTask;
        public string Note => "";
        /// <summary>
        /// Subscribers are ignored; this listener never reports progress.
        /// </summary>
        public event Action<string>? Progress { add { } remove { } }
        /// <summary>
        /// Returns Connecting so a test can hold the start open.
        /// </summary>
        public Task StartAsync(bool mic, Action<Speaker, SpeechUpdate> onUpdate, Action<Exception> onFailed, CancellationToken ct)
        { _failed = onFailed; return Connecting; }
        public Task StopAsync() => Task.CompletedTask;
        public void Fail(Exception e) => _failed?.Invoke(e);
    }
}
