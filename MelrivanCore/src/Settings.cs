/*
 * The user's settings, kept in one JSON file whose path the program gives. Every change is saved
 * at once and raised through PropertyChanged by its property name, so windows can follow it. The
 * profile, the recogniser's terms and the number of online streams are worked out from the
 * stored fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrivan.Core;

public sealed class Settings : INotifyPropertyChanged
{
    /// <summary>The reply limits offered, in seconds; 0 is no limit.</summary>
    public static readonly double[] ReplyLimits = [0, 2.5, 3];

    string? _path;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Reads the settings saved at path; a missing or unreadable file gives the defaults.</summary>
    public static Settings Load(string path)
    {
        Settings? loaded = null;
        try { if (File.Exists(path)) loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)); }
        catch (JsonException) { }
        loaded ??= new Settings();
        loaded._path = path;
        return loaded;
    }

    void Save()
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
    }

    bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    // ---- The conversation ------------------------------------------------------------------

    string _mode = ConvMode.All[0].Code;
    /// <summary>The code of the conversation mode.</summary>
    public string Mode { get => _mode; set => Set(ref _mode, value); }

    /// <summary>Picks a mode by code; an unknown code picks the first mode, as ConvMode.Of does.</summary>
    public void SetMode(string code) => Mode = ConvMode.Of(code).Code;

    [JsonIgnore]
    public ConvMode ConvMode => ConvMode.Of(Mode);

    string _callText = "";
    public string CallText { get => _callText; set => Set(ref _callText, value); }

    string _cv = "";
    public string Cv { get => _cv; set => Set(ref _cv, value); }

    string _jobAd = "";
    public string JobAd { get => _jobAd; set => Set(ref _jobAd, value); }

    string _company = "";
    public string Company { get => _company; set => Set(ref _company, value); }

    string _notes = "";
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /// <summary>The profile as the model sees it.</summary>
    [JsonIgnore]
    public string Profile => Prompt.Profile(CallText, Cv, JobAd, Company, Notes, ConvMode);

    /// <summary>Names and terms from the profile, as hints for the recognisers.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> SpeechTerms =>
        Vocabulary.Extract(string.Join("\n", CallText, Cv, JobAd, Company, Notes));

    // ---- Answers ---------------------------------------------------------------------------

    bool _practice;
    public bool Practice { get => _practice; set => Set(ref _practice, value); }

    bool _autoAnswer = true;
    public bool AutoAnswer { get => _autoAnswer; set => Set(ref _autoAnswer, value); }

    bool _detailed;
    public bool Detailed { get => _detailed; set => Set(ref _detailed, value); }

    double _replyLimit = 3;
    /// <summary>Seconds the first words may take; 0 is no limit.</summary>
    public double ReplyLimit { get => _replyLimit; set => Set(ref _replyLimit, value); }

    // ---- Listening -------------------------------------------------------------------------

    bool _listenMic = true;
    public bool ListenMic { get => _listenMic; set => Set(ref _listenMic, value); }

    string _language = "en";
    /// <summary>The call's language, as a Soniox code.</summary>
    public string Language { get => _language; set => Set(ref _language, value); }

    string _myLanguage = "";
    /// <summary>Another language the other side may speak; "" for none.</summary>
    public string MyLanguage { get => _myLanguage; set => Set(ref _myLanguage, value); }

    string _micLanguage = "en";
    /// <summary>The language spoken into the microphone.</summary>
    public string MicLanguage { get => _micLanguage; set => Set(ref _micLanguage, value); }

    string? _translateTo;
    /// <summary>The caption language, a MeaningLanguages name, or null for none.</summary>
    public string? TranslateTo { get => _translateTo; set => Set(ref _translateTo, value); }

    double _pauseSeconds = 0.8;
    /// <summary>The silence that ends a line and may fire a question.</summary>
    public double PauseSeconds { get => _pauseSeconds; set => Set(ref _pauseSeconds, value); }

    bool _aiFix = true;
    /// <summary>Finished lines are sent to the service for correction.</summary>
    public bool AiFix { get => _aiFix; set => Set(ref _aiFix, value); }

    /// <summary>
    /// Online streams sharing the listening time: the call audio always goes online, and the
    /// microphone does too when the on-device models don't cover its languages.
    /// </summary>
    [JsonIgnore]
    public int HdStreams => ListenMic && !StandardCovers(MicLanguage + "," + Language) ? 2 : 1;

    /// <summary>True when the on-device models cover every language code in the list.</summary>
    public static bool StandardCovers(string languages)
    {
        var codes = languages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return codes.Length > 0 && codes.All(c => c.ToLowerInvariant() is "en" or "zh");
    }

    // ---- The window ------------------------------------------------------------------------

    bool _showTranscript = true;
    public bool ShowTranscript { get => _showTranscript; set => Set(ref _showTranscript, value); }

    bool _stealth;
    /// <summary>Hide the windows from screen capture.</summary>
    public bool Stealth { get => _stealth; set => Set(ref _stealth, value); }

    string _windowColor = WindowColors.All[0].Code;
    public string WindowColor { get => _windowColor; set => Set(ref _windowColor, value); }

    double _fontSize = 14;
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

    bool _hearClips = true;
    /// <summary>Play voice clips on the speakers too.</summary>
    public bool HearClips { get => _hearClips; set => Set(ref _hearClips, value); }

    double _overlayWidth;
    /// <summary>0 until the overlay has been resized.</summary>
    public double OverlayWidth { get => _overlayWidth; set => Set(ref _overlayWidth, value); }

    double _overlayHeight;
    public double OverlayHeight { get => _overlayHeight; set => Set(ref _overlayHeight, value); }
}
