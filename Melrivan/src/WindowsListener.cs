/*
 * Starts and stops live transcription on Windows by wiring capture devices to speech channels.
 * StartAsync first tries to fetch the cleanup model. It then sets up one ear for the speakers'
 * loopback and, if asked, one for the microphone. Each ear picks an on-device model, downloading
 * its bundle with progress, or falls back to the online stream, starts its channel, then starts
 * recording and converts every captured buffer before appending it. Ears and finishers are kept on
 * the instance so StopAsync can stop recording, wait for all channels, then dispose devices and
 * finishers; _stopping silences failures raised during shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melrivan.Core;
using Melrivan.OnDevice;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Melrivan;

/// <summary>
/// Listens on Windows: the speakers' output through loopback and, when asked, the microphone, each through its own speech channel —
/// on this PC when a free model covers the languages, otherwise online.
/// </summary>
sealed class WindowsListener : IListener
{
    /// <summary>
    /// Shared by every listener for installs, install checks and model folders.
    /// </summary>
    public static readonly ModelStore Models = new(Path.Combine(App.DataFolder, "models"));

    MelrivanApi _api;
    Settings _settings;
    readonly System.Collections.Generic.List<Ear> _ears = new();
    /// <summary>
    /// Volatile because capture and channel callbacks read it while StopAsync sets it.
    /// </summary>
    volatile bool _stopping;
    /// <summary>
    /// Keyed by the second model's id, so ears that share a second model share one finisher.
    /// </summary>
    readonly Dictionary<string, LineFinisher> _finishers = new();

    public WindowsListener(MelrivanApi api, Settings settings)
    {
        _api = api;
        _settings = settings;
    }

    // A notice for the user after starting, e.g. about the microphone
    public string? Note { get; private set; }
    public event Action<string>? Progress;

    /// <summary>
    /// Throws MelrivanException when no speakers are found or an ear can't start; other microphone
    /// failures only set Note.
    /// </summary>
    public async Task StartAsync(bool mic, Action<Speaker, SpeechUpdate> onUpdate, Action<Exception> onFailed, CancellationToken ct)
    {
        _stopping = false;
        Note = null;
        var terms = _settings.SpeechTerms;
        // For example, Language "en" with MyLanguage "de" gives "en,de"; a blank MyLanguage gives
        // just "en".
        var theirLanguages = TextKit.IsBlank(_settings.MyLanguage) ? _settings.Language : _settings.Language + "," + _settings.MyLanguage;
        var myLanguages = _settings.MicLanguage + "," + _settings.Language; // what I might say
        var meaningCode = MeaningLanguages.SonioxCode(_settings.TranslateTo);
        // No translation is asked for when the target is already the call's language.
        if (meaningCode == _settings.Language) meaningCode = null;
        var mode = _settings.ConvMode;
        var domain = mode.Code == "interview" ? "Job interview on a video call" : mode.Title + " conversation on a call";
        // For example, 0.8 pause seconds become an 800 ms endpoint for the online stream.
        var endpointMs = (int)Math.Round(_settings.PauseSeconds * 1000);

        // The cleanup model, if it can be had; listening goes on without it
        if (!Models.IsInstalled(OnDeviceModels.Cleanup))
            try { await Models.InstallAsync(OnDeviceModels.Cleanup, null, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

        // One capture device into one speech channel
        async Task Ear(Speaker speaker, IWaveIn capture, string what, string language, string? translateTo, bool allowOnDevice)
        {
            OnDeviceModel? model;
            try
            {
                // When allowOnDevice is false, as for the call audio, no local model is chosen and the
                // ear goes online.
                model = await StandardModel(language, allowOnDevice, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The device isn't in _ears yet, so StopAsync would never release it; dispose it
                // here.
                capture.Dispose();
                throw new MelrivanException("Couldn't download the free speech model. Check your internet connection and try again. (" + ex.Message + ")");
            }
            catch { capture.Dispose(); throw; } // cancelled mid-download: give back the device too
            // On this PC, lines are refined by a second model that knows this meeting's terms
            var finisher = model is null ? null : await FinisherFor(model, terms);

            ISpeechChannel channel;
            var createStream = model is not null
                ? (Func<ISpeechStream>)(() => new OnDeviceStream(model, Models.FolderOf(model), finisher) { PauseSeconds = _settings.PauseSeconds })
                : () => new SonioxStream { EndpointMs = endpointMs, TranslateTo = translateTo, Domain = domain, Gate = NewGate() };
            // The local channel gets one stream made now; the online channel gets the factory
            // itself, and each stream it makes gets a fresh gate.
            channel = model is not null
                ? new LocalChannel(createStream(), language, terms, u => onUpdate(speaker, u), e => { if (!_stopping) onFailed(e); })
                : new SpeechChannel(_api, createStream, language, terms, u => onUpdate(speaker, u), e => { if (!_stopping) onFailed(e); });
            // A MelrivanException skips the first catch and reaches the second, keeping its own
            // message.
            try { await channel.StartAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException and not MelrivanException)
            {
                capture.Dispose();
                throw new MelrivanException(model is not null
                    ? "Couldn't start the free speech model on this PC. Try again. (" + ex.Message + ")"
                    : "Couldn't connect to speech recognition. Check your internet connection. (" + ex.Message + ")");
            }
            catch { capture.Dispose(); throw; } // cancelled or already explained: give back the device too

            var format = capture.WaveFormat;
            // Float is detected from either a plain IeeeFloat encoding or an extensible format
            // whose subformat is float.
            var ear = new Ear(capture, channel, new AudioConverter(format.SampleRate, format.Channels,
                format.Encoding == WaveFormatEncoding.IeeeFloat ||
                (format is WaveFormatExtensible x && x.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT), format.BitsPerSample));
            capture.DataAvailable += (_, e) =>
            {
                // Empty buffers are skipped rather than converted.
                if (e.BytesRecorded > 0) ear.Channel.Append(ear.Converter.Convert(e.Buffer, e.BytesRecorded));
            };
            capture.RecordingStopped += (_, e) =>
            {
                // A normal stop carries no exception and reports nothing; errors while stopping
                // are ignored too.
                if (!_stopping && e.Exception is not null) onFailed(new MelrivanException("The " + what + " stopped: " + e.Exception.Message));
            };
            // Added before StartRecording so that, if recording fails to start, StopAsync still
            // stops and disposes it.
            _ears.Add(ear);
            try { capture.StartRecording(); }
            catch (Exception ex) { throw new MelrivanException("Couldn't start listening to the " + what + ": " + ex.Message); }
        }

        // The free model for these languages, downloaded once; none when it doesn't cover them
        async Task<OnDeviceModel?> StandardModel(string languages, bool allowOnDevice, CancellationToken ct)
        {
            if (!allowOnDevice || !Settings.StandardCovers(languages)) return null;
            var model = OnDeviceModels.For(languages);
            if (model is null) return null;
            // Download whatever of its bundle is missing
            var missing = OnDeviceModels.Bundle(model).Where(m => !Models.IsInstalled(m)).ToList();
            if (missing.Count > 0)
            {
                // Integer division of bytes, so 400,000,000 bytes shows as "400 MB".
                var total = missing.Sum(m => m.Bytes);
                var done = 0L;
                var size = (total / 1000000) + " MB";
                Progress?.Invoke("Getting the free speech models (" + size + ", only once)…");
                foreach (var m in missing)
                {
                    // Captured per part so the progress callback keeps this part's start offset.
                    // For example, parts of 300 MB and 100 MB give 87% when the second is half
                    // done: (300 + 50) × 100 / 400.
                    var before = done;
                    await Models.InstallAsync(m, new Progress<double>(p =>
                        Progress?.Invoke("Getting the free speech models (" + size + ", only once)… " + (int)((before + p * m.Bytes) * 100.0 / total) + "%")), ct);
                    done += m.Bytes;
                }
                Progress?.Invoke("Connecting…");
            }
            return model;
        }
        // One finisher per second model, reused until listening stops; loading it runs off the calling thread
        async Task<LineFinisher?> FinisherFor(OnDeviceModel model, IReadOnlyList<string> terms)
        {
            var second = OnDeviceModels.SecondFor(model);
            // Finishers are cached, so a second ear with the same second model reuses the first
            // one's.
            if (_finishers.TryGetValue(second.Id, out var existing)) return existing;
            try
            {
                // Uses half the cores, between 1 and 4: 1 core gives 1, 6 give 3, 12 give 4.
                var made = await Task.Run(() => LineFinisher.Load(Models, second, Math.Clamp(Environment.ProcessorCount / 2, 1, 4), terms));
                // Only a loaded finisher is cached; a failed load returns null and the next ear
                // tries again.
                _finishers[second.Id] = made;
                return made;
            }
            catch { return null; }
        }

        using NAudio.CoreAudioApi.MMDeviceEnumerator devices = new();
        // Loopback capture needs a default playback device.
        if (!devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            throw new MelrivanException("No speakers or headphones found. Plug them in, then press Start again.");

        // The speakers' output: the other side of the call
        await Ear(Speaker.Them, new WasapiLoopbackCapture(), "call audio", theirLanguages, meaningCode, false);

        // And the microphone, if asked for
        if (mic)
        {
            // Uses the communications role, the microphone Windows picks for calls.
            if (!devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications))
                Note = "No microphone found, so only the interviewer is heard.";
            else
            {
                try
                {
                    // Captured with event sync and a 50 ms buffer.
                    using var device = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                    // The default communications microphone
                    await Ear(Speaker.Me, new WasapiCapture(device, true, 50), "microphone", myLanguages, null, true);
                    // The Bluetooth tip is appended after any earlier note.
                    if (IsBluetoothMic(device))
                        Note = (Note is null ? "" : Note + " ") + BluetoothTip;
                }
                catch (MelrivanException) { throw; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Non-MelrivanException failures here leave the call-audio ear running.
                    Note = "Couldn't use the microphone (check Windows Settings → Privacy → Microphone), so only the interviewer is heard.";
                }
            }
        }
    }

    public const string BluetoothTip = "For best results with your own voice, use a wired headset or the computer's mic (Bluetooth mics sound muffled during calls).";

    static bool IsBluetoothMic(NAudio.CoreAudioApi.MMDevice device)
    {
        try
        {
            // Both names are joined so a match in either counts; matching is a case-insensitive
            // substring check.
            var s = device.FriendlyName + " " + device.DeviceFriendlyName;
            return s.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase) || s.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ||
                   s.Contains("AirPods", StringComparison.OrdinalIgnoreCase) || s.Contains("Buds", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // A fresh gate for each stream
    ISpeechGate NewGate()
    {
        // The Silero gate is used when it loads; a null or failing load falls through to loudness.
        try { var gate = SileroGate.Load(Models); if (gate is not null) return gate; }
        catch { }
        return new LoudnessGate(); // no voice model: fall back to loudness
    }

    public async Task StopAsync()
    {
        _stopping = true;
        // The list is copied and then cleared so the next start begins with no ears.
        var list = _ears.ToList();
        _ears.Clear();
        // Every recording is stopped before any channel, so no new audio arrives while the
        // channels are stopping.
        foreach (var ear in list)
            try { ear.Capture.StopRecording(); } catch { }
        // Channels stop concurrently, and each capture is disposed only after its own channel has
        // stopped.
        await Task.WhenAll(list.Select(async ear =>
        {
            await ear.Channel.StopAsync();
            ear.Capture.Dispose();
        }));
        // The finishers go with the listening
        foreach (var finisher in _finishers.Values) finisher.Dispose();
        // Cleared so the next start loads fresh finishers with that session's terms.
        _finishers.Clear();
    }

    /// <summary>
    /// One capture device, its speech channel and the converter for its wave format.
    /// </summary>
    sealed class Ear
    {
        public Ear(IWaveIn capture, ISpeechChannel channel, AudioConverter converter)
        { Capture = capture; Channel = channel; Converter = converter; }
        public readonly IWaveIn Capture;
        public readonly ISpeechChannel Channel;
        public readonly AudioConverter Converter;
    }
}
