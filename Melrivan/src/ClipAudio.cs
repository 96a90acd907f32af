/*
 * Routes voice clips into a virtual cable device mixed with the live microphone, records new clips
 * from the microphone, and binds global shortcuts that play clips. One shared instance owns a
 * MicMixer: the mic capture pushes converted samples into it, Play queues a loaded clip, and a
 * WASAPI output pulls the mix through MixerProvider. A two-second timer and the devices' stop
 * events rebuild the output or the mic when hardware changes, and StopRouter tears everything
 * down. State changes end in Raise, which fires Changed on the UI thread, and device callbacks hop
 * to the dispatcher before they touch router state.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Melrivan.Core;

namespace Melrivan;

/// <summary>Voice clips: a router to VB-Cable, a recorder, and one-key shortcuts.</summary>
internal sealed class ClipAudio
{
    private static ClipAudio _shared;
    /// <summary>
    /// Created on first use, and the constructor reads Application.Current.Dispatcher, so the first
    /// access needs a running WPF Application.
    /// </summary>
    public static ClipAudio Shared => _shared ??= new ClipAudio(Path.Combine(App.DataFolder, "clips"));

    readonly MicMixer _mixer = new();
    readonly Dispatcher _ui = Application.Current.Dispatcher;
    public ClipLibrary Library { get; }

    ClipAudio(string folder)
    {
        Library = new ClipLibrary(folder);
        // Any change to the library re-registers the shortcuts, because they are built from the
        // clip list.
        Library.Changed += () => { RefreshShortcuts(); Raise(); };

        // The finish event is handed to the dispatcher, so this handler clears Playing and the
        // speaker monitor on the UI thread.
        _mixer.ClipFinished += () => _ui.BeginInvoke(new Action(() =>
        {
            Playing = null;
            StopMonitor();
            Raise();
        }));
    }

    public bool RouterOn { get; private set; }
    public Guid? Playing { get; private set; }
    public bool Recording { get; private set; }
    public double RecordSeconds { get; private set; }
    /// <summary>
    /// Last error text for the UI. A successful StartRouter clears it, and so does the start of
    /// StartRecording.
    /// </summary>
    public string Problem { get; private set; }
    public event Action Changed;

    void Raise()
    {
        // If this is already the UI thread, Changed fires at once. Otherwise it is queued, so
        // handlers always run on the dispatcher.
        if (_ui.CheckAccess()) { Changed?.Invoke(); return; }
        _ui.BeginInvoke(new Action(() => Changed?.Invoke()));
    }

    void Fail(string message) { Problem = message; Raise(); }

    // --- router ---

    WasapiOut _out;
    WasapiCapture _mic;
    string _micId;
    DispatcherTimer _watch;

    public void StartRouter()
    {
        // Calling this again while the router is running does nothing.
        if (RouterOn) return;
        var cable = VbCable.CableInput();
        if (cable is null) { Fail("VB-Cable isn't installed yet. See Settings → Voice clips."); return; }

        try
        {
            StartOutput(cable);
            StartMic();
        }
        catch (Exception e)
        {
            // Tears down whichever of the output or the mic had already started, so a half-built
            // router never stays open.
            StopRouter();
            Fail("Couldn't start Melrivan Mic: " + e.Message);
            return;
        }

        RouterOn = true;
        Problem = null;
        // The timer is reused across restarts. Removing Watch before adding it keeps a second
        // StartRouter from subscribing it twice.
        _watch ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _watch.Tick -= Watch;
        _watch.Tick += Watch;
        _watch.Start();
        Raise();
    }

    public void StopRouter()
    {
        // The timer stops and RouterOn drops first, so neither Watch nor the device stop handlers,
        // which both check RouterOn, schedule a restart while the devices are being closed.
        _watch?.Stop();
        RouterOn = false;
        Playing = null;
        StopMonitor();
        try { _mic?.StopRecording(); } catch { }
        _mic?.Dispose();
        _mic = null;
        _micId = null;
        try { _out?.Stop(); } catch { }
        _out?.Dispose();
        _out = null;
        _mixer.Reset();
        Raise();
    }

    void StartOutput(MMDevice cable)
    {
        _out?.Dispose();
        // Shared mode with event sync and 40 ms latency on the cable device.
        var output = new WasapiOut(cable, AudioClientShareMode.Shared, useEventSync: true, latency: 40);
        output.PlaybackStopped += (_, e) =>
        {
            // VB-Cable went away (or had to be re-chosen).
            if (RouterOn && e.Exception is not null)
                _ui.BeginInvoke(new Action(() => Restart(output: true)));
        };
        // MixerProvider always fills the requested buffer, so the output pulls steadily whether or
        // not a clip is playing.
        output.Init(new MixerProvider(_mixer).ToWaveProvider());
        output.Play();
        _out = output;
    }

    void StartMic()
    {
        try { _mic?.StopRecording(); } catch { }
        _mic?.Dispose();
        _mic = null;

        var device = VbCable.RealMic();
        _micId = device?.ID;
        // With no mic, _micId stays null, and Watch compares against it to notice when one is
        // plugged in.
        if (device is null) return;            // no mic plugged in - clips still play

        var cap = new WasapiCapture(device, true, 20);
        var fmt = cap.WaveFormat;
        // Float means either a plain IEEE float format or an extensible format whose subformat is
        // float. Anything else goes to the converter as integer PCM of BitsPerSample bits.
        bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                       || (fmt is WaveFormatExtensible ex && ex.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        // One converter per capture, built for this device's rate, channels and sample type.
        var convert = new MicMixer.Converter(fmt.SampleRate, fmt.Channels, isFloat, fmt.BitsPerSample);

        cap.DataAvailable += (_, e) =>
        {
            // Empty callbacks are skipped, so no zero-length chunk reaches the mixer.
            if (e.BytesRecorded > 0) _mixer.PushMic(convert.Convert(e.Buffer, e.BytesRecorded));
        };
        cap.RecordingStopped += (_, e) =>
        {
            // The mic went away under us - carry on without it.
            if (RouterOn && e.Exception is not null)
                _ui.BeginInvoke(new Action(() => Restart(output: false)));
        };
        try { cap.StartRecording(); } catch { cap.Dispose(); throw; }   // Watch tries again with a new one
        _mic = cap;
    }

    void Restart(bool output)
    {
        // A restart that was queued before StopRouter ran is dropped here.
        if (!RouterOn) return;
        // Failures are only logged. Watch checks both devices again on its next tick.
        try
        {
            if (output)
            {
                var cable = VbCable.CableInput();
                // Without the cable there is nothing to route to, so the router shuts down and
                // reports it.
                if (cable is null) { StopRouter(); Fail("VB-Cable disappeared. Melrivan Mic is off."); return; }
                StartOutput(cable);
            }
            else StartMic();
        }
        catch (Exception e) { App.Log("Melrivan Mic restart: " + e.Message); }
    }

    // Unplugging a mic or a headset must not stop the call sound.
    void Watch(object sender, EventArgs e)
    {
        if (!RouterOn) return;
        // This also rebuilds an output that stopped without raising an error, because its
        // PlaybackState is then no longer Playing.
        if (_out is null || _out.PlaybackState != PlaybackState.Playing) Restart(output: true);
        string currentId;
        // The device is disposed right after its ID is read, since only the ID is compared.
        using (var d = VbCable.RealMic()) currentId = d?.ID;
        // The mic is rebuilt when the real mic now found has a different ID from the one in use,
        // or when one turned up while the router was running without a mic. Both null means no
        // mic, and nothing happens.
        if (currentId != _micId || (_mic is null && currentId is not null)) Restart(output: false);
    }

    // --- playback ---

    IWavePlayer _monitor;
    IWavePlayer _preview;

    public void Play(VoiceClip clip)
    {
        // Playing the clip that is already playing stops it instead.
        if (Playing == clip.Id) { StopClip(); return; }
        // Starts the router on demand. If that fails, StartRouter has already set Problem and
        // nothing plays.
        if (!RouterOn) StartRouter();
        if (!RouterOn) return;

        var samples = LoadSamples(Library.PathOf(clip));
        if (samples is null) { Fail("That clip's recording is missing."); return; }

        // Any earlier monitor stops first, so only one speaker copy plays at a time.
        StopMonitor();
        _mixer.PlayClip(samples);
        Playing = clip.Id;

        // The speaker copy reads the file again, apart from the mix. A null from PlayOnSpeakers
        // just means there is no monitor.
        if (App.Settings.HearClips)
            _monitor = PlayOnSpeakers(Library.PathOf(clip), volume: 0.8f);

        App.Session.ClipPlayed(clip.Name);
        Raise();
    }

    public void Play(int number)
    {
        // Numbers are 1-based: 3 plays Clips[2], and 0 or anything above the count is ignored.
        if (number >= 1 && number <= Library.Clips.Count) Play(Library.Clips[number - 1]);
    }

    public void StopClip()
    {
        _mixer.StopClip();
        StopMonitor();
        Playing = null;
        Raise();
    }

    /// <summary>Plays a clip through the speakers only.</summary>
    public void Preview(VoiceClip clip)
    {
        // Replaces any running preview. Previews are never tied to the router or to Playing.
        try { _preview?.Stop(); } catch { }
        _preview?.Dispose();
        _preview = PlayOnSpeakers(Library.PathOf(clip), volume: 1f);
    }

    void StopMonitor()
    {
        try { _monitor?.Stop(); } catch { }
        _monitor?.Dispose();
        _monitor = null;
    }

    /// <summary>Plays a clip to the default output and returns the player so it can be stopped.</summary>
    static IWavePlayer PlayOnSpeakers(string path, float volume)
    {
        WaveFileReader? reader = null;
        WasapiOut? player = null;
        try
        {
            // The reader stays open while the player runs and is disposed when playback stops.
            reader = new WaveFileReader(path);
            player = new WasapiOut(AudioClientShareMode.Shared, latency: 60);
            player.Init(new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = volume }.ToWaveProvider());
            player.PlaybackStopped += (_, _) => reader.Dispose();
            player.Play();
            return player;
        }
        catch { player?.Dispose(); reader?.Dispose(); return null; }     // a bad monitor is not worth failing a clip over
    }

    /// <summary>One channel of float32 at 48 kHz - what both the mixer and the recorder want.</summary>
    public static float[] LoadSamples(string path)
    {
        // Any read failure, such as a missing file, returns null, which Play reports as a missing
        // recording.
        try
        {
            using var reader = new WaveFileReader(path);
            var src = reader.ToSampleProvider();                        // whatever it is → float
            var fmt = src.WaveFormat;
            var mono = new List<float>();
            // Each read takes up to one second of interleaved samples: 44.1 kHz stereo gives
            // 88,200 floats.
            var chunk = new float[fmt.SampleRate * fmt.Channels];
            int n;
            while ((n = src.Read(chunk, 0, chunk.Length)) > 0)
                for (int i = 0; i + fmt.Channels <= n; i += fmt.Channels)
                {
                    // Averages the channels of one frame: a left of 0.5 and a right of -0.1 give
                    // 0.2. A trailing partial frame is dropped.
                    float m = 0;
                    for (int c = 0; c < fmt.Channels; c++) m += chunk[i + c];
                    mono.Add(m / fmt.Channels);
                }

            // Input at 48 kHz needs no conversion.
            if (fmt.SampleRate == MicMixer.Rate) return mono.ToArray();

            // At other rates, the mono floats are packed into raw bytes and passed as one channel
            // of 32-bit float through the same MicMixer.Converter the mic input uses.
            var bytes = new byte[mono.Count * 4];
            Buffer.BlockCopy(mono.ToArray(), 0, bytes, 0, bytes.Length);
            return new MicMixer.Converter(fmt.SampleRate, 1, isFloat: true, 32).Convert(bytes, bytes.Length);
        }
        catch { return null; }
    }

    /// <summary>A mixer that always has something to give VB-Cable, so unplugging a clip is silent.</summary>
    sealed class MixerProvider : ISampleProvider
    {
        readonly MicMixer _mixer;
        public MixerProvider(MicMixer mixer) => _mixer = mixer;
        /// <summary>
        /// The output format is fixed at 48 kHz stereo float, while the mixer renders mono.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(MicMixer.Rate, 2);
        float[] _mono = Array.Empty<float>();

        public int Read(float[] buffer, int offset, int count)
        {
            // For example, a count of 960 gives 480 frames: each rendered mono sample is written
            // to both left and right, and 960 is returned. An odd count leaves its last slot
            // unwritten.
            int frames = count / 2;
            // The scratch buffer only grows, so steady reads don't allocate.
            if (_mono.Length < frames) _mono = new float[frames];
            _mixer.Render(_mono.AsSpan(0, frames));
            for (int i = 0; i < frames; i++)
                buffer[offset + 2 * i] = buffer[offset + 2 * i + 1] = _mono[i];
            return frames * 2;
        }
    }

    // --- recording ---

    WasapiCapture _recorder;
    WaveFileWriter _writer;
    string _recordFile;
    /// <summary>
    /// Count of converted samples written so far; dividing it by 48,000 gives seconds.
    /// </summary>
    long _recordFrames;

    public void StartRecording()
    {
        if (Recording) return;
        Problem = null;
        var device = VbCable.RealMic();
        if (device is null) { Fail("No microphone found. Plug one in, or allow Melrivan to use the microphone in Windows Settings → Privacy & security → Microphone."); return; }

        try
        {
            // The clip file is created now and filled as audio arrives. It joins the library only
            // in StopRecording.
            _recordFile = Library.NewFileName();
            _writer = new WaveFileWriter(
                Library.PathOf(new VoiceClip { File = _recordFile }),
                WaveFormat.CreateIeeeFloatWaveFormat(MicMixer.Rate, 1));
            _recordFrames = 0;

            // Kept at once, so CloseRecorder lets it go even if starting it fails.
            var cap = _recorder = new WasapiCapture(device, true, 20);
            var fmt = cap.WaveFormat;
            bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                           || (fmt is WaveFormatExtensible ex && ex.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            var convert = new MicMixer.Converter(fmt.SampleRate, fmt.Channels, isFloat, fmt.BitsPerSample);

            cap.DataAvailable += (_, e) =>
            {
                var samples = convert.Convert(e.Buffer, e.BytesRecorded);
                // The writes and the count share a lock with CloseRecorder, so the writer is never
                // disposed in the middle of a write. Callbacks that arrive after closing find a
                // null writer and write nothing.
                lock (this)
                {
                    _writer?.WriteSamples(samples, 0, samples.Length);
                    _recordFrames += samples.Length;
                }
                RecordSeconds = _recordFrames / (double)MicMixer.Rate;
                // This runs on the capture thread, and Raise moves Changed to the UI thread.
                Raise();
            };
            cap.StartRecording();
            Recording = true;
            RecordSeconds = 0;
            Raise();
        }
        catch (Exception e)
        {
            // Closes whatever had been opened before the failure, and drops the clip file it began.
            CloseRecorder();
            TryDelete(_recordFile);
            Fail("Couldn't start recording: " + e.Message + " Check Windows Settings → Privacy & security → Microphone.");
        }
    }

    public void StopRecording(string name)
    {
        if (!Recording) return;
        string file = _recordFile;
        double seconds = _recordFrames / (double)MicMixer.Rate;
        // Closing first finishes the WAV file before the library sees it.
        CloseRecorder();
        // Anything under half a second is discarded: 24,000 samples give exactly 0.5 s and are
        // kept.
        if (seconds < 0.5) { TryDelete(file); Fail("That recording was too short."); return; }
        Library.Add(name, file, seconds);
    }

    public void CancelRecording()
    {
        if (!Recording) return;
        string file = _recordFile;
        CloseRecorder();
        if (file is not null) TryDelete(file);
        Raise();
    }

    void CloseRecorder()
    {
        // The capture stops before the writer closes, and Recording is cleared last.
        try { _recorder?.StopRecording(); } catch { }
        _recorder?.Dispose();
        _recorder = null;
        lock (this) { _writer?.Dispose(); _writer = null; }
        Recording = false;
    }

    void TryDelete(string file)
    {
        try { File.Delete(Library.PathOf(new VoiceClip { File = file })); } catch { }
    }

    // --- shortcuts ---

    bool _shortcutsPaused;

    /// <summary>
    /// Stop listening for clip shortcuts entirely.
    /// Pass false to restore them.
    /// </summary>
    public void PauseShortcuts(bool on)
    {
        // While shortcuts are paused, RefreshShortcuts unregisters everything and registers
        // nothing, and this holds when the library changes too.
        _shortcutsPaused = on;
        RefreshShortcuts();
    }

    readonly List<int> _hotkeyIds = new();

    /// <summary>(Re)registers the clip shortcuts.</summary>
    public void RefreshShortcuts()
    {
        // Every earlier registration is removed first, so each call starts with no clip shortcuts.
        foreach (int id in _hotkeyIds) Native.RemoveHotkey(id);
        _hotkeyIds.Clear();
        if (_shortcutsPaused) return;

        // Clip IDs start at 100, above the fixed shortcut IDs 1 to 4 in Native, because both share
        // one dispatch table.
        int nextId = 100;
        foreach (var (clip, combo) in ClipShortcuts.Active(Library.Clips))
        {
            // The clip is looked up by ID when the key is pressed, so a clip deleted since
            // registration is ignored.
            var id = clip.Id;
            if (Native.AddHotkey(nextId, combo.Mods, combo.Key, () =>
            {
                var c = Library.Clips.FirstOrDefault(c => c.Id == id);
                if (c is not null) Play(c);
            }))
                _hotkeyIds.Add(nextId);
            else
                App.Log($"Clip shortcut {combo.Label} is used by another app.");
            // The ID moves on even when registration fails.
            nextId++;
        }
    }
}
