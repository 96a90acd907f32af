/*
 * Draws the live-call session into the floating overlay and turns button presses into calls on the
 * shared session and settings. The constructor places and sizes the window, and waits for the
 * window handle before applying the native frame, blur, colour and capture hiding. It then
 * subscribes Render to session, plan, settings and voice-clip changes, and removes those handlers
 * again on Closed. Render rebuilds the header, notice bars, transcript and answer from scratch
 * every time, so the handlers below only change state and let the next change event redraw. Menus
 * and the prep popup open as windows of their own, so each is hidden from capture separately.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using Melrivan.Core;

namespace Melrivan;

// The main overlay. Owns no logic — it renders session state and forwards button presses.
public partial class OverlayWindow : Window
{
    /// <summary>
    /// The click for the info bar's single button. RenderBars picks it on every render and
    /// InfoButton_Click runs it; it is null when the bar shows no button.
    /// </summary>
    Action? _infoAction;

    /// <summary>
    /// Reads App.Session with the null-forgiving operator, so use fails if there is no session;
    /// code that can run without one checks App.Session directly instead.
    /// </summary>
    InterviewSession S => App.Session!;

    /// <summary>
    /// Same for settings: ApplyColour, ApplyStealth and the SizeChanged handler test App.Settings
    /// first because they may run when it is null.
    /// </summary>
    Settings P => App.Settings!;

    // True when the system's glass blur is behind this window — colours go translucent so it shows through.
    public bool Frosted { get; private set; }

    public OverlayWindow()
    {
        InitializeComponent();

        // Saved width and height are read and written through these two callbacks, and only when
        // settings exist to hold them.
        if (App.Settings != null)
            WindowSize.Remember(this, () => (P.OverlayWidth, P.OverlayHeight),
                (w, h) => { P.OverlayWidth = w; P.OverlayHeight = h; });

        // First placement: the top right of the work area.
        var wa = SystemParameters.WorkArea;
        // This first pass uses the unclamped width: on a work area from x 0 to 1920 with the
        // default width of 420, Left becomes 1920 - 420 - 24 = 1476.
        Left = wa.Right - Width - 24;
        Top = wa.Top + 60;
        // A window larger than the screen is hard to move. Size it to fit and put it back inside.
        Width = Math.Max(MinWidth, Math.Min(Width, wa.Width - 48));
        // The minimum wins over fitting. A 700-pixel-tall work area gives min(640, 620) = 620,
        // while a 400-pixel one gives min(640, 320) = 320, which Max raises back to MinHeight 380.
        Height = Math.Max(MinHeight, Math.Min(Height, wa.Height - 80));
        // Recomputed because Width may have just shrunk, so the 24-pixel gap from the right edge
        // still holds.
        Left = wa.Right - Width - 24;

        // The native calls need a window handle, which only exists from SourceInitialized onwards,
        // so all of them wait until then.
        SourceInitialized += (_, _) =>
        {
            Native.MakeToolWindow(this);
            Native.RoundCorners(this);
            // Ask for the blur, and fall back to a solid frame if it refuses, so the window is never left blank.
            Frosted = Native.MakeFrosted(this);
            if (!Frosted)
            {
                // The XAML's glass thickness of -1 extends the frame over the whole client area.
                // Setting it to zero removes that, so the white background below is what shows.
                WindowChrome.GetWindowChrome(this).GlassFrameThickness = new Thickness(0);
                Background = System.Windows.Media.Brushes.White;
            }
            // Colour and stealth run after Frosted is known and the handle exists, because
            // ApplyColour chooses brushes by Frosted and both act on the native window.
            ApplyColour();
            ApplyStealth();
        };

        // Handlers attach only when a session exists. Closed detaches them, so a closed window is
        // no longer redrawn by session or settings events.
        if (App.Session != null)
        {
            S.Changed += Render;
            S.PlanChanged += Render;
            P.PropertyChanged += SettingChanged;
            Closed += (_, _) => { S.Changed -= Render; S.PlanChanged -= Render; P.PropertyChanged -= SettingChanged; };
        }
        // The first draw waits for Loaded so that every named element and resource is ready.
        Loaded += (_, _) => Render();

        if (App.Session != null)
        {
            ClipAudio.Shared.Changed += Render;
            Closed += (_, _) => ClipAudio.Shared.Changed -= Render;
        }

        // Only width changes refit the reply label, since the mode row is a single line and its
        // fit depends on width alone.
        SizeChanged += (_, e) => { if (e.WidthChanged && App.Settings != null) FitReplyText(); };
    }

    /// <summary>
    /// Stealth and window colour need native work before the redraw; every other setting only needs
    /// Render.
    /// </summary>
    void SettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Settings.Stealth)) ApplyStealth();
        if (e.PropertyName == nameof(Settings.WindowColor)) ApplyColour();
        Render();
    }

    // The window colour the user chose, over the frosted blur when there is one.
    public void ApplyColour()
    {
        if (App.Settings == null) return;
        // Theme.Apply may return null. The root then falls back to FrostedTint, and without the
        // blur the window background falls back to white.
        var tint = Theme.Apply(P.WindowColor, Frosted);
        Root.Background = tint ?? Theme.FrostedTint;
        if (!Frosted) Background = tint ?? System.Windows.Media.Brushes.White;

        // Non-client area too, so the title bar matches the rest instead of staying white.
        Native.SetDarkFrame(this, Theme.IsDark);
        // Before Loaded there is nothing to redraw yet; the Loaded handler does the first Render.
        if (IsLoaded) Render();
    }

    public void ApplyStealth()
    {
        if (App.Settings == null) return;
        // Runs on every Stealth change and once when the handle is first created.
        Native.SetHiddenFromCapture(this, P.Stealth);
    }

    /// <summary>
    /// Looks up a brush resource by key; FindResource throws when the key is missing.
    /// </summary>
    System.Windows.Media.Brush B(string key) => (System.Windows.Media.Brush)FindResource(key);

    /// <summary>
    /// Each part clears and rebuilds its own controls, so calling Render repeatedly does not pile
    /// up duplicates.
    /// </summary>
    public void Render()
    {
        RenderHeader();
        RenderBars();
        RenderTranscript();
        RenderAnswer();
    }

    void RenderHeader()
    {
        // Maps session state to label and dot colour. Any state not listed, including off, falls
        // into the last arm as "Off" in grey.
        var (status, colour) = S.State switch
        {
            SessionState.Starting => ("Starting", B("Orange")),
            SessionState.Listening => ("Listening", B("Green")),
            SessionState.Failed => ("Problem", B("Red")),
            SessionState.Paused => ("Paused", B("Orange")),
            _ => ("Off", B("Grey")),
        };
        StatusText.Text = status;
        StatusDot.Fill = colour;

        StartButton.Content = S.IsOn ? "Stop" : "Start";
        StartButton.Background = B(S.IsOn ? "RedButton" : "Sky");

        PracticeButton.Content = P.Practice ? "Practice on" : "Practice";
        PracticeButton.Background = B(P.Practice ? "Sky" : "Chip");
        PracticeButton.Foreground = P.Practice ? System.Windows.Media.Brushes.White : B("WMuted");
        PracticeButton.ToolTip = P.Practice
            ? "Practice mode is on: questions you say out loud get answered. Turn off for real interviews."
            : "Practice mode: also answer questions you say out loud, to try Melrivan by yourself";

        // The button names the current setting, not the action: it reads "Manual" and turns blue
        // while AutoAnswer is off.
        bool manual = !P.AutoAnswer;
        AutoButton.Content = manual ? "Manual" : "Auto";
        AutoButton.Background = B(manual ? "Sky" : "WChip");
        AutoButton.Foreground = manual ? System.Windows.Media.Brushes.White : B("WMuted");
        AutoButton.ToolTip = manual
            ? "Manual: Melrivan keeps listening but only answers when you press Answer (Ctrl+Alt+Enter). Click for Auto."
            : "Auto: Melrivan answers each question by itself. Click for Manual, to answer only when you ask.";

        // What kind of conversation this is, named in plain words.
        var mode = P.ConvMode;
        ModeGlyph.Text = mode.Glyph;
        ModeText.Text = mode.Title;
        ModeButton.ToolTip = "What kind of conversation: " + mode.Detail;
        PrepModeText.Text = mode.Title;
        PrepModeDetail.Text = mode.Detail;
        CallHint.Text = mode.CallHint;
        // The hint shows only while CallBox is empty, the same test CallBox_TextChanged uses.
        CallHint.Visibility = CallBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        RecapButton.IsEnabled = S.CanRecap;
        RecapButton.ToolTip = S.CanRecap
            ? "Recap: summary, what you promised, next steps and a follow-up message"
            : "Recap appears here once there's a conversation to sum up";

        // Fits the label first, so the label and its tooltip both follow the current ReplyLimit.
        FitReplyText();
        // A ReplyLimit of zero or less means no limit. The "0.#" format prints 2.5 as "2.5" and 3
        // as "3".
        ReplyButton.ToolTip = "Reply time limit. " + (P.ReplyLimit <= 0
            ? "Off: Melrivan waits for the answer however long it takes."
            : $"Melrivan AI aims to start every answer within {P.ReplyLimit:0.#} s. " +
              "If the most capable model is slow, it switches to its fast model so you're never left waiting.");

        TranscriptButton.Content = "\uE8BD";
        TranscriptButton.Background = P.ShowTranscript ? B("Sky15") : System.Windows.Media.Brushes.Transparent;
        TranscriptButton.Foreground = B(P.ShowTranscript ? "WSkyText" : "WMuted");
        TranscriptButton.ToolTip = P.ShowTranscript
            ? "Live transcript is showing. Click to hide it."
            : "Live transcript is hidden. Click to show it.";

    }

    void RenderBars()
    {
        // Voice-clip state is read only when a session exists; otherwise both checks see null, so
        // the mic bar stays hidden and the clips icon stays muted.
        var clips = App.Session != null ? ClipAudio.Shared : null;
        MicBar.Visibility = clips?.RouterOn == true ? Visibility.Visible : Visibility.Collapsed;
        ClipsButton.Foreground = B(clips?.Playing != null ? "WSkyText" : "WMuted");

        // With no plan the comparison is not true, so the update bar stays hidden.
        UpdateBar.Visibility = S.Plan?.UpdateAvailable(AppInfo.Version) == true ? Visibility.Visible : Visibility.Collapsed;
        RecapBar.Visibility = S.OfferRecap ? Visibility.Visible : Visibility.Collapsed;
        StealthBar.Visibility = P.Stealth ? Visibility.Visible : Visibility.Collapsed;

        // Melrivan hears both sides, so there are two allowances: yours (answers) and theirs (listening).
        // Answers are named first when both run low.
        var answersLeft = S.RunningLow;
        var listenLeft = S.ListenRunningLow;
        bool lowShowing = answersLeft != null || listenLeft != null;
        LowBar.Visibility = lowShowing ? Visibility.Visible : Visibility.Collapsed;
        if (lowShowing)
        {
            // When both are low, the answers count is shown. For example, answersLeft 1 gives "1
            // answer left"; answersLeft null with listenLeft 0.4 gives "Under 1 min of listening
            // left"; listenLeft 12 gives "12 min of listening left".
            LowText.Text = answersLeft != null
                ? (answersLeft == 1 ? "1 answer left" : $"{answersLeft} answers left")
                : listenLeft < 1 ? "Under 1 min of listening left"
                : $"{listenLeft} min of listening left";
            // The Top Up button and the "More packs soon" text take turns, so exactly one of them
            // shows beside the low notice.
            bool sales = S.Plan?.SalesOpen == true;
            TopUpButton.Visibility = sales ? Visibility.Visible : Visibility.Collapsed;
            PacksSoon.Visibility = sales ? Visibility.Collapsed : Visibility.Visible;
        }

        // The first matching case wins: paused, then error, then out of answers, then plain
        // status. A Status text is therefore hidden while any earlier case applies.
        string? info = null, action = null;
        Action? click = null;
        if (S.State == SessionState.Paused)
        {
            info = S.StateMessage;
            action = "Resume";
            click = () => S.StartAsync();
        }
        else if (S.State == SessionState.Failed)
        {
            info = S.StateMessage;
            // Running out is not repaired by trying again. Offer the way that actually helps there.
            if (S.OutOfAnswers || S.ListenLimitHit)
            {
                // If the user is out but CanTopUp is false, action stays null and the bar shows
                // the message with no button.
                if (S.CanTopUp) { action = "Top Up"; click = () => App.ShowSettings("plan"); }
            }
            else
            {
                action = "Try Again";
                click = () => S.StartAsync();
            }
        }
        else if (S.OutOfAnswers)
        {
            info = S.Plan.OutMessage;
            if (S.Plan.SalesOpen) { action = "Top Up"; click = () => App.ShowSettings("plan"); }
        }
        else if (!TextKit.IsBlank(S.Status)) info = S.Status;

        // A blank message hides the whole bar, even if an action was chosen.
        InfoBar.Visibility = !TextKit.IsBlank(info) ? Visibility.Visible : Visibility.Collapsed;
        InfoText.Text = info ?? "";
        InfoButton.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        InfoButton.Content = action ?? "";
        // Replaced on every render, so the button always runs the action that matches its current
        // label.
        _infoAction = click;
    }

    void RenderTranscript()
    {
        // With the transcript hidden, nothing below runs and the old rows are left as they were
        // until it is shown again.
        TranscriptArea.Visibility = P.ShowTranscript ? Visibility.Visible : Visibility.Collapsed;
        if (!P.ShowTranscript) return;

        // Rebuilt from scratch each time. TakeLast(60) keeps at most 60 finished rows, however
        // long the call runs.
        TranscriptPanel.Children.Clear();
        foreach (var line in S.Lines.TakeLast(60))
            TranscriptPanel.Children.Add(TranscriptRow(line.Speaker, line.Text, false, line.Meaning));

        // What each side is still saying, shown as live rows after the finished lines.
        foreach (var who in new[] { Speaker.Them, Speaker.Me })
        {
            // Live rows come after the finished lines, with their side before yours, and blank
            // live text adds no row.
            var liveLine = S.LiveText(who);
            if (!TextKit.IsBlank(liveLine))
                TranscriptPanel.Children.Add(TranscriptRow(who, liveLine, true, S.LiveMeaning(who)));
        }

        // Placeholder only when there are no finished lines and no live text; its wording depends
        // on whether listening is on.
        if (TranscriptPanel.Children.Count == 0)
            TranscriptPanel.Children.Add(new TextBlock
            {
                Text = S.IsOn ? "Listening… what they say shows up here." : "The live transcript shows up here.",
                Foreground = B("WMuted"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });

        // Keeps the newest line in view after each rebuild.
        TranscriptScroll.ScrollToEnd();
    }

    /// <summary>
    /// Builds one row: a 38-pixel column for the THEM or YOU tag, then the text. Live text is muted
    /// and italic, and a non-blank meaning is added as a second line under the text.
    /// </summary>
    UIElement TranscriptRow(Speaker who, string text, bool live, string meaning = "")
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tag = new TextBlock
        {
            Text = who == Speaker.Them ? "THEM" : "YOU",
            FontSize = 10, FontWeight = FontWeights.Black,
            Foreground = who == Speaker.Them ? B("WSkyText") : B("WMuted"),
            Margin = new Thickness(0, 2.5, 0, 0),
        };
        var body = new TextBlock
        {
            Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = live ? B("WMuted") : B("WInk"),
            FontStyle = live ? FontStyles.Italic : FontStyles.Normal,
        };

        var stack = new StackPanel();
        stack.Children.Add(body);
        if (!TextKit.IsBlank(meaning))
            stack.Children.Add(new TextBlock
            {
                Text = "↳ " + meaning, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = B("WMuted"), Margin = new Thickness(0, 1, 0, 0),
            });

        Grid.SetColumn(stack, 1);
        grid.Children.Add(tag);
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Exactly one body is chosen, in this order: error, still-empty text, no question, then the
    /// full answer.
    /// </summary>
    void RenderAnswer()
    {
        AnswerPanel.Children.Clear();
        var a = S.Shown;

        // The nav bar follows the answer count, while the start screen follows whether an answer
        // is shown, so the two checks can disagree.
        NavBar.Visibility = S.Answers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (a == null) { RenderStartScreen(); return; }

        // With ShownIndex 0 of 3 answers, Prev is off, Next is on, and the count reads "1 of 3".
        PrevButton.IsEnabled = S.ShownIndex > 0;
        NextButton.IsEnabled = S.ShownIndex < S.Answers.Count - 1;
        CountText.Text = $"{S.ShownIndex + 1} of {S.Answers.Count}";
        // Writing again only makes sense once the current answer has finished.
        AgainButton.IsEnabled = a.Done;
        CopyButton.IsEnabled = !TextKit.IsBlank(a.Text);

        // Shows what kind of thing this is, and how long Melrivan AI took to write it. Prep card and recap
        // are saved answers too, so they get the same ‹ ›.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Prep card, help and recap each get their own icon. The { } arm takes any
        // other kind and picks the icon by whether the user asked or the question was detected.
        header.Children.Add(new TextBlock
        {
            Text = a.Ask switch
            {
                AskKind.Prep => "\uE9D5",
                AskKind.Help => "\uE945",
                AskKind.Recap => "\uE8A5",
                { } => a.Source == Answer.Kind.Typed ? "\uE765" : "\uE767", // user manual, auto detected
            },
            FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
            Foreground = B("WMuted"), FontSize = 11, Margin = new Thickness(0, 2, 8, 0),
        });

        // Text recovered from the answer by HiddenLines.Heard is preferred over the stored
        // question. MaxHeight 68 at LineHeight 17 allows four lines before the ellipsis.
        var q = new TextBlock
        {
            Text = HiddenLines.Heard(a.Text) ?? a.Question, Foreground = B("WMuted"),
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxHeight = 68, TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 17,
        };
        Grid.SetColumn(q, 1);
        header.Children.Add(q);

        // How long the first words took, in orange when that was over the reply limit.
        if (a.FirstWordSeconds is double took)
        {
            // The 0.05-second margin keeps borderline times out of orange: with a limit of 3, 3.04
            // s stays blue and 3.06 s turns orange. A limit of zero never marks a time as over.
            bool over = a.Limit > 0 && took > a.Limit + 0.05;
            var badge = new Border
            {
                Background = B(over ? "Orange15" : "Sky12"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = $"Melrivan AI wrote this. First words after {took:0.0} seconds." +
                          (a.Limit > 0 ? $" Reply limit: {a.Limit:0.#} s." : ""),
                Child = new TextBlock
                {
                    Text = $"Melrivan AI · {took:0.0}s", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = B(over ? "WOrangeText" : "WSkyText"),
                },
            };
            Grid.SetColumn(badge, 2);
            header.Children.Add(badge);
        }
        AnswerPanel.Children.Add(header);

        if (a.Error != null)
        {
            AnswerPanel.Children.Add(new TextBlock { Text = a.Error, Foreground = B("WRedText"), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            // Top Up is offered under an error only when the answer ran out and sales are open.
            if (a.OutOfAnswers && S.Plan?.SalesOpen == true)
            {
                var up = new Button { Content = "Top Up", Style = (Style)FindResource("PrimaryPill"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                up.Click += (_, _) => App.ShowSettings("plan");
                AnswerPanel.Children.Add(up);
            }
        }
        else if (a.Text.Length == 0)
        {
            // A finished answer with empty text shows an empty line rather than a "Writing"
            // message.
            AnswerPanel.Children.Add(new TextBlock
            {
                Text = a.Done ? "" :
                       a.Ask == AskKind.Prep ? "Writing your prep card…" :
                       a.Ask == AskKind.Recap ? "Writing your recap…" :
                       "Writing your answer…",
                Foreground = B("WMuted"), FontSize = 14,
            });
        }
        else if (a.IsNoQuestion)
        {
            AnswerPanel.Children.Add(new TextBlock { Text = "No question there yet. Still listening.", Foreground = B("WMuted"), FontSize = 14 });
        }
        else
        {
            // The strategy first, then the words to say. Kept apart so you can read the angle quickly.
            if (!TextKit.IsBlank(a.Angle))
                AnswerPanel.Children.Add(new TextBlock
                {
                    Text = "Angle: " + a.Angle,
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("WSkyText"),
                    Margin = new Thickness(0, 0, 0, 4),
                });

            // Hidden lines are stripped before drawing. The text is set one point larger than the
            // chosen font size.
            AnswerRenderer.Render(AnswerPanel, HiddenLines.Strip(a.Text), P.FontSize + 1);

            // Ready-made angles, offered once the answer is finished. Tapping one asks for a new version
            // from that angle.
            var angles = HiddenLines.Angles(a.Text);
            // Angles come from the same text, and are offered only once the answer is finished.
            if (a.Done && angles.Count > 0)
                AnswerPanel.Children.Add(AnswerRenderer.Angles(angles, S.AskAngle));
        }

        // While writing, the view stays at the top so the start of the growing answer remains
        // visible.
        if (!a.Done) AnswerScroll.ScrollToTop();
    }

    // Before anything has been said: what this app does, so pressing Start is not a guess.
    void RenderStartScreen()
    {
        // Drawn only when no answer is shown.
        AnswerPanel.Children.Add(new TextBlock
        {
            Text = "Ready when you are", Foreground = B("WInk"),
            FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
        });

        // The prefix is the mode's own glyph, so the tip looks like the button.
        string pre = TextKit.IsBlank(P.ConvMode.Glyph) ? "" : "⟦" + P.ConvMode.Glyph + "⟧ ";
        string[] tips =
        {
            $"Pick the kind of conversation above {pre}(now: {P.ConvMode.Title}). Interview, meeting, boss, " +
            "negotiation, sales, or Art of Talking for casual and personal chats.",
            "Tap ⟦\uE9D5⟧ Prep card: say what the call is about and get your opening line, key points and likely " +
            "questions in a minute. For a full setup (CV, background, SOP, notes), go to ⟦\uE713⟧ Settings → Profile.",
            "First set the languages in ⟦\uE713⟧ Settings → Listening (now: " + MeaningLanguages.NameOf(P.Language) +
            "). Then join your call and press Start: Melrivan hears the other side and shows what to say.",
            "Stuck? Press ⟦\uE945⟧ Answer (Ctrl+Alt+Enter) any time for something to say, even if nobody asked you " +
            "anything. Auto answers questions by itself; Manual waits for you.",
            "Tired of saying the same thing over and over? Record it once in ⟦\uE8D6⟧ Voice clips, then press its " +
            "hotkey (Ctrl+Alt+1–9) during a call to play it in your own voice and save your energy.",
            "After the call, press ⟦\uE8A5⟧ Recap for a summary, what you promised, and a follow-up message to send.",
        };
        // Each tip becomes a row with a round number badge in a 26-pixel column and the text
        // beside it.
        for (int i = 0; i < tips.Length; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The tip's number, in a small round badge.
            row.Children.Add(new Border
            {
                Width = 17, Height = 17, CornerRadius = new CornerRadius(9),
                Background = B("Sky18"),
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 0),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), Foreground = B("WSkyText"),
                    FontWeight = FontWeights.Bold, FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            });

            // ⟦like this⟧ is to be read as the control it names, as on the buttons. The boxes are drawn
            // in the icons' own font, so they stay legible and are clearly NOT letters.
            var body = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 19 };
            body.SetResourceReference(TextBlock.ForegroundProperty, "WInk"); // rebinds when the panel style changes
            // The capture group keeps every ⟦…⟧ marker as its own part: "Tap ⟦x⟧ Prep" splits into
            // "Tap ", "⟦x⟧" and " Prep". Empty pieces at the ends are skipped below.
            foreach (var part in System.Text.RegularExpressions.Regex.Split(tips[i], "(⟦[^⟧]*⟧)"))
            {
                // The [1..^1] range drops both brackets, leaving only the glyph to draw in the
                // icon font.
                if (part.StartsWith('⟦'))
                    body.Inlines.Add(new System.Windows.Documents.Run(part[1..^1])
                    {
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                        FontSize = 12.5, Foreground = B("WSkyText"),
                        BaselineAlignment = BaselineAlignment.Center, // sits on the line, not drifting
                    });
                else if (part.Length > 0) body.Inlines.Add(new System.Windows.Documents.Run(part));
            }
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            AnswerPanel.Children.Add(row);
        }

        AnswerPanel.Children.Add(new TextBlock
        {
            Text = "Ctrl+Alt+Enter answer · Ctrl+Alt+L start/stop · Ctrl+Alt+\\ show/hide",
            Foreground = B("WMuted"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
    }

    // MARK: Actions

    public void AnswerNow()
    {
        // The box is cleared before the session call so the same typed text is not sent twice.
        // Empty text is still passed on, which is how Answer works when nobody asked.
        var typed = Typed.Text;
        Typed.Text = "";
        S.AnswerNow(typed);
    }

    void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
    /// <summary>
    /// Start and Stop are one toggle on the session; the button's label follows on the next redraw.
    /// </summary>
    void Start_Click(object sender, RoutedEventArgs e) => S.Toggle();
    void Transcript_Click(object sender, RoutedEventArgs e) => P.ShowTranscript = !P.ShowTranscript;
    void Settings_Click(object sender, RoutedEventArgs e) => App.ShowSettings("interview");
    void Hide_Click(object sender, RoutedEventArgs e) => Hide();
    void Stealth_Click(object sender, MouseButtonEventArgs e) => App.ShowSettings("listening"); // straight to where it can be turned off
    void TopUp_Click(object sender, RoutedEventArgs e) => App.ShowSettings("plan");

    // Opens the download page. The link the server sent is used when it is a safe checkout link, because
    // that is where the buyer's download links live; otherwise the page itself.
    void Download_Click(object sender, RoutedEventArgs e)
        => App.OpenLink(SafeLinks.IsCheckoutLink(S.Plan?.DownloadUrl) ? S.Plan!.DownloadUrl! : "https://www.product.example/#download");

    // The bar's one action, if there is one: back to Start, or more answers.
    void InfoButton_Click(object sender, RoutedEventArgs e) => _infoAction?.Invoke();
    /// <summary>
    /// Prev, Next and Again only change the session; the session's Changed event triggers the
    /// redraw.
    /// </summary>
    void Prev_Click(object sender, RoutedEventArgs e) => S.ShowPrevious();
    void Next_Click(object sender, RoutedEventArgs e) => S.ShowNext();
    void Again_Click(object sender, RoutedEventArgs e) => S.Regenerate();

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        var a = S.Shown;
        // Copies the answer without its hidden lines, the same text AnswerRenderer draws.
        if (a != null && !TextKit.IsBlank(a.Text)) Clipboard.SetText(HiddenLines.Strip(a.Text));
    }

    // The full label is easiest to read and to click, but the header row is one line and this app also
    // runs on small screens. Don't assume the width: measure whether the full version fits, and only
    // then swap to the shorter one. Measuring alone can lag a render behind a button move, so the width
    // change that triggers this also re-runs it.
    void FitReplyText()
    {
        // With a limit of 2.5 the labels are "Reply within 2.5s" and "2.5s"; with no limit they
        // are "Reply: no limit" and "No limit".
        string full = P.ReplyLimit <= 0 ? "Reply: no limit" : $"Reply within {P.ReplyLimit:0.#}s";
        string shortText = P.ReplyLimit <= 0 ? "No limit" : $"{P.ReplyLimit:0.#}s";
        ReplyText.Text = full;
        // Before the first layout ActualWidth is zero, so the full label stays until a width
        // change calls this again.
        if (ActualWidth <= 0) return;
        // Measuring against infinite space gives the width the row wants unconstrained. If that
        // exceeds the window width minus 4, the short label is used.
        ModeRow.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        if (ModeRow.DesiredSize.Width > ActualWidth - 4) ReplyText.Text = shortText;
    }

    /// <summary>
    /// Flips auto answering; the settings change event redraws the button.
    /// </summary>
    void Auto_Click(object sender, RoutedEventArgs e) => P.AutoAnswer = !P.AutoAnswer;

    // Voice clips: open their settings, or stop routing clips into the microphone.
    void Clips_Click(object sender, RoutedEventArgs e) => App.ShowSettings("clips");
    /// <summary>
    /// Stops routing clips into the microphone; ClipAudio's change event then hides the mic bar.
    /// </summary>
    void MicOff_Click(object sender, RoutedEventArgs e) => ClipAudio.Shared.StopRouter();

    void Answer_Click(object sender, RoutedEventArgs e) => AnswerNow();
    void Recap_Click(object sender, RoutedEventArgs e) => S.Recap();

    // One list for the header button and the prep card's button, so they always offer the same things.
    void Mode_Click(object sender, RoutedEventArgs e)
    {
        // A new menu on every click, so the check mark reflects the current P.Mode.
        var menu = new ContextMenu();
        foreach (var m in ConvMode.All)
        {
            var item = new MenuItem
            {
                Header = m.Title,
                Icon = new TextBlock { Text = m.Glyph, FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 12 },
                IsCheckable = true, IsChecked = m.Code == P.Mode, ToolTip = m.Detail,
            };
            // Each item captures its own mode, because a C# foreach variable is fresh on each
            // pass.
            item.Click += (_, _) => P.SetMode(m.Code);
            menu.Items.Add(item);
        }
        ShowMenu(menu, (UIElement)sender);
    }

    // A menu is a window of its own, so it is hidden from capture separately when Stealth is on.
    void ShowMenu(ContextMenu menu, UIElement under)
    {
        menu.PlacementTarget = under;
        // The menu's window exists only once it opens, so capture hiding is applied in Opened.
        menu.Opened += (_, _) => Native.HidePopupFromCapture(menu, P.Stealth);
        menu.IsOpen = true;
    }

    // MARK: Prep popup

    void Prep_Click(object sender, RoutedEventArgs e)
    {
        // Loads the saved call text before toggling the popup, so a second click closes it.
        CallBox.Text = P.CallText;
        PrepPopup.IsOpen = !PrepPopup.IsOpen;
    }

    // The popup is a window of its own too, so it is hidden from capture the same way.
    void PrepPopup_Opened(object sender, EventArgs e)
    {
        // The popup's child is the content of the popup's own window, so it is hidden from capture
        // separately.
        if (PrepPopup.Child != null) Native.HidePopupFromCapture(PrepPopup.Child, P.Stealth);
        CallBox.Focus();
    }

    void CallBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The setting is written only when the text differs, so loading saved text into the box
        // does not write the same value back.
        if (P.CallText != CallBox.Text) P.CallText = CallBox.Text;
        CallHint.Visibility = CallBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void PrepSettings_Click(object sender, RoutedEventArgs e)
    {
        PrepPopup.IsOpen = false;
        App.ShowSettings("interview");
    }

    void MakePrep_Click(object sender, RoutedEventArgs e)
    {
        PrepPopup.IsOpen = false;
        // Closes the popup first, then asks the session for the prep card.
        S.PrepCard();
    }

    void Practice_Click(object sender, RoutedEventArgs e)
    {
        P.Practice = !P.Practice;
        if (P.Practice) P.ListenMic = true; // practice answers your own voice, so it needs the microphone
    }

    void Reply_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // Both menus go through ShowMenu, so this one is also hidden from capture when Stealth is
        // on.
        foreach (var limit in Settings.ReplyLimits)
        {
            var item = new MenuItem
            {
                Header = limit <= 0 ? "No time limit" : $"Reply within {limit:0.#} s",
                IsCheckable = true, IsChecked = Math.Abs(P.ReplyLimit - limit) < 0.01,
            };
            // Each item captures its own limit, as in Mode_Click.
            item.Click += (_, _) => P.ReplyLimit = limit;
            menu.Items.Add(item);
        }
        ShowMenu(menu, ReplyButton);
    }

    void Typed_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter on a blank box is left unhandled, so only the Answer button asks with empty text.
        if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(Typed.Text))
        {
            AnswerNow();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The hint sits over the box and shows only while the box is empty.
    /// </summary>
    void Typed_TextChanged(object sender, TextChangedEventArgs e)
        => TypedHint.Visibility = Typed.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
}
