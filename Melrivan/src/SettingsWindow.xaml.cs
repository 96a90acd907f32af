/*
 * The settings window: pages interview, listening, plan and voice clips, of plain controls. Fill
 * copies the settings into the controls on every settings change; each control writes its change
 * straight back. The plan and clips pages follow PlanChanged and ClipAudio.Changed until Closed.
 * Like the overlay, the window is hidden from capture while Stealth is on.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Melrivan.Core;
using Melrivan.OnDevice;

namespace Melrivan;

/// <summary>Settings, opened on one of its pages.</summary>
public partial class SettingsWindow : Window
{
    Settings P => App.Settings!;
    static ClipAudio Clips => ClipAudio.Shared;

    bool _filling;              // Fill is setting the controls: their events write nothing back
    VoiceClip? _capturing;      // the clip waiting for a shortcut chord
    string? _note;              // why the last chord was refused
    string _clipsShown = "";    // what the clip rows were built from, so recording ticks keep them

    public SettingsWindow(string page)
    {
        InitializeComponent();

        Choice(ModeBox, ConvMode.All.Select(m => (m.Title, (object?)m.Code)), v => P.SetMode((string)v!));
        var codes = MeaningLanguages.Names.Select(n => (MeaningLanguages.Display(n), (object?)MeaningLanguages.SonioxCode(n)));
        Choice(LanguageBox, codes, v => P.Language = (string)v!);
        Choice(MyLanguageBox, codes.Prepend(("None", "")), v => P.MyLanguage = (string)v!);
        Choice(MicLanguageBox, codes, v => P.MicLanguage = (string)v!);
        Choice(TranslateBox, MeaningLanguages.Names.Select(n => (MeaningLanguages.Display(n), (object?)n)).Prepend(("None", null)),
            v => P.TranslateTo = (string?)v);

        Edit(CallBox, v => P.CallText = v);
        Edit(CvBox, v => P.Cv = v);
        Edit(JobAdBox, v => P.JobAd = v);
        Edit(CompanyBox, v => P.Company = v);
        Edit(NotesBox, v => P.Notes = v);
        Tick(DetailedBox, v => P.Detailed = v);
        Tick(MicBox, v => P.ListenMic = v);
        Tick(FixBox, v => P.AiFix = v);
        Tick(StealthBox, v => P.Stealth = v);
        Tick(HearBox, v => P.HearClips = v);
        PauseSlider.ValueChanged += (_, e) => { if (!_filling) P.PauseSeconds = Math.Round(e.NewValue, 1); };
        FontSlider.ValueChanged += (_, e) => { if (!_filling) P.FontSize = Math.Round(e.NewValue); };
        RouterBox.Click += (_, _) => { if (RouterBox.IsChecked == true) Clips.StartRouter(); else Clips.StopRouter(); };

        foreach (var c in WindowColors.All)
        {
            var swatch = new Button
            {
                Tag = c.Code, Width = 30, Height = 30, Padding = new Thickness(0), BorderThickness = new Thickness(2),
                ToolTip = char.ToUpperInvariant(c.Code[0]) + c.Code[1..],
                Background = (Brush)new BrushConverter().ConvertFromString(c.Swatch)!
            };
            swatch.Click += (_, _) => P.WindowColor = c.Code;
            ColourPanel.Children.Add(swatch);
        }

        SourceInitialized += (_, _) =>
        {
            Native.SetHiddenFromCapture(this, P.Stealth);
            Native.SetDarkTitleBar(this, Theme.IsDark);
        };
        P.PropertyChanged += SettingChanged;
        Clips.Changed += ShowClips;
        if (App.Session is { } session) session.PlanChanged += ShowPlan;
        Closed += (_, _) =>
        {
            P.PropertyChanged -= SettingChanged;
            Clips.Changed -= ShowClips;
            if (App.Session is { } s) s.PlanChanged -= ShowPlan;
            if (_capturing is not null) { _capturing = null; Clips.PauseShortcuts(false); }
        };

        Fill();
        ShowPlan();
        ShowClips();
        ShowPage(page);
    }

    /// <summary>Shows the named page; an unknown name shows the interview page.</summary>
    public void ShowPage(string page)
    {
        if (page is not ("listening" or "plan" or "clips")) page = "interview";
        InterviewPage.Visibility = Shown(page == "interview");
        ListeningPage.Visibility = Shown(page == "listening");
        PlanPage.Visibility = Shown(page == "plan");
        ClipsPage.Visibility = Shown(page == "clips");
        foreach (Button b in Nav.Children)
        {
            var on = (string)b.Tag == page;
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            b.SetResourceReference(ForegroundProperty, on ? "SSkyText" : "SInk");
        }
    }

    void Nav_Click(object sender, RoutedEventArgs e) => ShowPage((string)((Button)sender).Tag);

    void SettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Settings.Stealth)) Native.SetHiddenFromCapture(this, P.Stealth);
        // The overlay subscribed first, so Theme.Apply has already set IsDark for the new colour.
        if (e.PropertyName == nameof(Settings.WindowColor)) Native.SetDarkTitleBar(this, Theme.IsDark);
        Fill();
    }

    /// <summary>Copies the settings into the controls, touching only those that differ.</summary>
    void Fill()
    {
        _filling = true;
        var mode = P.ConvMode;
        Select(ModeBox, mode.Code);
        ModeDetail.Text = mode.Detail;
        CallHint.Text = mode.CallHint;
        NotesHint.Text = mode.NotesHint;
        // The job ad and company reach the profile only in interview mode.
        InterviewOnly.Visibility = Shown(mode.Code == "interview");
        Put(CallBox, P.CallText);
        Put(CvBox, P.Cv);
        Put(JobAdBox, P.JobAd);
        Put(CompanyBox, P.Company);
        Put(NotesBox, P.Notes);
        CallHint.Visibility = Shown(CallBox.Text.Length == 0);
        NotesHint.Visibility = Shown(NotesBox.Text.Length == 0);
        DetailedBox.IsChecked = P.Detailed;

        Select(LanguageBox, P.Language);
        Select(MyLanguageBox, P.MyLanguage);
        Select(MicLanguageBox, P.MicLanguage);
        Select(TranslateBox, P.TranslateTo);
        MicBox.IsChecked = P.ListenMic;
        FixBox.IsChecked = P.AiFix;
        StealthBox.IsChecked = P.Stealth;
        HearBox.IsChecked = P.HearClips;
        PauseSlider.Value = P.PauseSeconds;
        PauseText.Text = $"Pause that ends a line: {P.PauseSeconds:0.0} s";
        FontSlider.Value = P.FontSize;
        FontText.Text = $"Text size: {P.FontSize:0}";
        foreach (Button b in ColourPanel.Children)
            b.SetResourceReference(BorderBrushProperty, (string)b.Tag == P.WindowColor ? "SSkyText" : "SLine");

        var model = OnDeviceModels.For(P.MicLanguage + "," + P.Language);
        OnDeviceText.Text = model is null
            ? "These languages listen online: your microphone shares the listening time."
            : $"Your microphone is heard on this computer, with free speech models ({OnDeviceModels.BundleSize(model)}, downloaded once).";
        AdoptButton.Visibility = Shown(model is not null);
        _filling = false;
    }

    // ---- interview ---------------------------------------------------------------------------

    void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CV (PDF, Word, RTF, text)|*.pdf;*.docx;*.rtf;*.txt|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try { P.Cv = CvImport.ReadText(dialog.FileName).Trim(); Say(CvError, null); }
        catch (Exception ex) { Say(CvError, "Couldn't read that file: " + ex.Message); }
    }

    // ---- listening ---------------------------------------------------------------------------

    /// <summary>Copies the chosen languages' speech models from a folder, checking every file.</summary>
    async void Adopt_Click(object sender, RoutedEventArgs e)
    {
        if (OnDeviceModels.For(P.MicLanguage + "," + P.Language) is not { } model) return;
        var dialog = new OpenFolderDialog { Title = "The folder with the downloaded speech models" };
        if (dialog.ShowDialog(this) != true) return;
        var folder = dialog.FolderName;
        AdoptButton.IsEnabled = false;
        Say(AdoptText, "Checking the files…");
        // Hashing hundreds of megabytes runs off the UI thread.
        var results = await Task.Run(() => OnDeviceModels.Bundle(model).Select(m =>
        {
            // A copied models folder keeps each model in a folder named by its id.
            var dir = Directory.Exists(Path.Combine(folder, m.Id)) ? Path.Combine(folder, m.Id) : folder;
            try { return (m.Name, Ok: WindowsListener.Models.IsInstalled(m) || WindowsListener.Models.Adopt(m, dir)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (m.Name, Ok: false); }
        }).ToList());
        AdoptButton.IsEnabled = true;
        string Names(bool ok) => string.Join(", ", results.Where(r => r.Ok == ok).Select(r => r.Name));
        Say(AdoptText, (results.Any(r => r.Ok) ? "Ready: " + Names(true) + ". " : "")
                       + (results.Any(r => !r.Ok) ? "Not found or not matching in that folder: " + Names(false) + "." : ""));
    }

    // ---- plan --------------------------------------------------------------------------------

    void ShowPlan()
    {
        var plan = App.Session?.Plan;
        SummaryText.Text = plan?.Summary ?? "Your plan hasn't loaded yet.";
        Say(ListenText, plan?.ListenLeftSeconds is { } s ? "Listening time left: " + ListenTime.Format(s) : null);
        PacksPanel.Children.Clear();
        if (plan is not null)
            foreach (var p in plan.Packs)
                PacksPanel.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                    Text = $"{p.Plan} pack: {p.Left} of {p.Total} answers left"
                           + (string.IsNullOrEmpty(p.Ending) ? "" : " · ends " + p.Ending)
                           + (p.Disabled ? " · disabled" : "")
                           + (p.TooManyDevices ? " · used on too many computers" : "")
                });
        Say(PlanNote, App.Session?.PlanMessage);
        BuyRow.Visibility = Shown(plan?.SalesOpen == true);
        BuyStandard.Visibility = Shown(SafeLinks.IsCheckoutLink(plan?.BuyStandardUrl));
        BuyPro.Visibility = Shown(SafeLinks.IsCheckoutLink(plan?.BuyProUrl));
        UpdateRow.Visibility = Shown(plan?.UpdateAvailable(AppInfo.Version) == true);
    }

    async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (App.Session is not { } session || KeyBox.Text.Trim() is not { Length: > 0 } key) return;
        ActivateButton.IsEnabled = false;
        if (await session.ActivateAsync(key)) KeyBox.Text = "";
        ActivateButton.IsEnabled = true;
    }

    void Buy_Click(object sender, RoutedEventArgs e)
    {
        var url = sender == BuyPro ? App.Session?.Plan?.BuyProUrl : App.Session?.Plan?.BuyStandardUrl;
        if (SafeLinks.IsCheckoutLink(url)) App.OpenLink(url!);
    }

    void Download_Click(object sender, RoutedEventArgs e)
    {
        var url = App.Session?.Plan?.DownloadUrl;
        App.OpenLink(SafeLinks.IsCheckoutLink(url) ? url! : "https://www.product.example/#download");
    }

    // ---- clips -------------------------------------------------------------------------------

    void ShowClips()
    {
        RouterBox.IsChecked = Clips.RouterOn;
        RecordButton.Content = Clips.Recording ? "Stop" : "Record";
        CancelButton.Visibility = RecordTime.Visibility = Shown(Clips.Recording);
        RecordTime.Text = $"{Clips.RecordSeconds:0.0} s";
        Say(ClipProblem, _note ?? Clips.Problem);

        var clips = Clips.Library.Clips;
        var shown = string.Join("|", clips.Select((c, i) => $"{c.Id} {c.Name} {ClipShortcuts.For(c, i)?.Label}"))
                    + Clips.Playing + _capturing?.Id;
        if (shown == _clipsShown) return;
        _clipsShown = shown;
        ClipsPanel.Children.Clear();
        for (var i = 0; i < clips.Count; i++) ClipsPanel.Children.Add(ClipRow(clips[i], i));
        if (clips.Count == 0) ClipsPanel.Children.Add(new TextBlock { Text = "No clips yet.", Style = (Style)FindResource("Note") });
    }

    /// <summary>One clip: its name (edit to rename), play, preview, shortcut and delete.</summary>
    UIElement ClipRow(VoiceClip clip, int index)
    {
        var library = Clips.Library;
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        void Add(string text, Action click, string? tip = null)
        {
            var b = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0), ToolTip = tip };
            b.Click += (_, _) => click();
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
        }
        // Docked right in turn, so the first one added sits furthest right.
        Add("Delete", () => library.Delete(clip));
        if (clip.Key is not null) Add("✕", () => library.SetShortcut(clip, null), "Back to the shortcut by position");
        Add(_capturing == clip ? "Press keys…" : ClipShortcuts.For(clip, index)?.Label ?? "Set shortcut", () => Capture(clip));
        Add("Preview", () => Clips.Preview(clip), "Hear it on your speakers only");
        Add(Clips.Playing == clip.Id ? "Stop" : "Play", () => Clips.Play(clip), "Play it into your microphone");

        var name = new TextBox { Text = clip.Name, Margin = new Thickness(0), TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        name.LostKeyboardFocus += (_, _) => { if (name.Text != clip.Name) library.Rename(clip, name.Text); };
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
        row.Children.Add(name);
        return row;
    }

    void Record_Click(object sender, RoutedEventArgs e)
    {
        _note = null;
        if (!Clips.Recording) { Clips.StartRecording(); return; }
        Clips.StopRecording(ClipName.Text);
        ClipName.Text = "";
    }

    void CancelRecord_Click(object sender, RoutedEventArgs e) => Clips.CancelRecording();

    /// <summary>Waits for a chord for this clip; clicking the same clip again stops waiting.</summary>
    void Capture(VoiceClip clip)
    {
        var again = _capturing == clip;
        _note = null;
        // The clip shortcuts stay unregistered while waiting, so pressing one reaches this window.
        _capturing = again ? null : clip;
        Clips.PauseShortcuts(!again);
        ShowClips();
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_capturing is not { } clip) return;
        e.Handled = true;
        // With Alt held the key arrives as System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;
        if (key == Key.Escape) { Capture(clip); return; }

        var m = Keyboard.Modifiers;
        var mods = (m.HasFlag(ModifierKeys.Alt) ? KeyCombo.Alt : 0) | (m.HasFlag(ModifierKeys.Control) ? KeyCombo.Ctrl : 0)
                   | (m.HasFlag(ModifierKeys.Shift) ? KeyCombo.Shift : 0) | (m.HasFlag(ModifierKeys.Windows) ? KeyCombo.Win : 0);
        var label = key is >= Key.D0 and <= Key.D9 ? (key - Key.D0).ToString() : key.ToString();
        var combo = new KeyCombo(KeyInterop.VirtualKeyFromKey(key), mods, KeyCombo.Prefix(mods) + label);
        // A refused chord keeps the wait going, with the reason shown.
        _note = ClipShortcuts.Problem(Clips.Library.Clips, clip, combo);
        if (_note is not null) { ShowClips(); return; }
        Capture(clip);
        Clips.Library.SetShortcut(clip, combo, label);
    }

    // ---- helpers -----------------------------------------------------------------------------

    static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A note line that takes no room when there is nothing to say.</summary>
    static void Say(TextBlock line, string? text)
    {
        line.Text = text ?? "";
        line.Visibility = Shown(!string.IsNullOrEmpty(text));
    }

    static void Put(TextBox box, string text) { if (box.Text != text) box.Text = text; }

    void Edit(TextBox box, Action<string> set) => box.TextChanged += (_, _) => { if (!_filling) set(box.Text); };

    static void Tick(CheckBox box, Action<bool> set) => box.Click += (_, _) => set(box.IsChecked == true);

    /// <summary>Fills a drop-down with labelled values; picking one hands its value to set.</summary>
    void Choice(ComboBox box, IEnumerable<(string Label, object? Value)> items, Action<object?> set)
    {
        foreach (var (label, value) in items) box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        box.SelectionChanged += (_, _) => { if (!_filling && box.SelectedItem is ComboBoxItem i) set(i.Tag); };
        // The list is a window of its own, so it is hidden from capture separately once it is open.
        box.DropDownOpened += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            if (box.Template.FindName("PART_Popup", box) is Popup { Child: { } list }) Native.HidePopupFromCapture(list, P.Stealth);
        });
    }

    /// <summary>Selects the first item with this value, unless the selected one already has it.</summary>
    static void Select(ComboBox box, object? value)
    {
        if (box.SelectedItem is ComboBoxItem current && Equals(current.Tag, value)) return;
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value));
    }
}
