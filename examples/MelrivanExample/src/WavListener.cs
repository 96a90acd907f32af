/*
 * Plays the sound card's part from a 16-bit WAV file: the file's audio is the other side of the
 * call. Like the program's Windows listener, each chunk goes through AudioConverter into a speech
 * channel: online through SpeechChannel and SonioxStream, or on this machine through LocalChannel
 * and OnDeviceStream when a model folder is given. Chunks are fed at the pace a sound card gives
 * them.
 */
using Melrivan.Core;
using Melrivan.OnDevice;

namespace Melrivan.Example;

public sealed class WavListener(MelrivanApi api, Settings settings, string wavPath, string? modelFolder = null) : IListener
{
    ISpeechChannel? _channel;
    Task _playing = Task.CompletedTask;

    public string Note => modelFolder is null ? "Listening online." : "Listening on this machine.";
    public event Action<string>? Progress;

    /// <summary>Finishes once the whole file has been played.</summary>
    public Task Played => _playing;

    public async Task StartAsync(bool mic, Action<Speaker, SpeechUpdate> onUpdate, Action<Exception> onFailed, CancellationToken ct)
    {
        var (rate, channels, data) = ReadWav(wavPath);
        Progress?.Invoke("Connecting…");
        var terms = settings.SpeechTerms;
        _channel = modelFolder is not null
            ? new LocalChannel(new OnDeviceStream(OnDeviceModels.English, modelFolder) { PauseSeconds = settings.PauseSeconds },
                settings.Language, terms, u => onUpdate(Speaker.Them, u), onFailed)
            : new SpeechChannel(api, () => new SonioxStream { EndpointMs = (int)Math.Round(settings.PauseSeconds * 1000), Gate = new LoudnessGate() },
                settings.Language, terms, u => onUpdate(Speaker.Them, u), onFailed);
        await _channel.StartAsync(ct);
        var converter = new AudioConverter(rate, channels, false, 16);
        var chunk = rate / 50 * channels * 2;                          // 20 ms
        _playing = Task.Run(async () =>
        {
            for (var at = 0; at < data.Length && !ct.IsCancellationRequested; at += chunk)
            {
                var part = data[at..Math.Min(data.Length, at + chunk)];
                _channel.Append(converter.Convert(part, part.Length));
                await Task.Delay(20);
            }
        });
    }

    public async Task StopAsync()
    {
        if (_channel is not null) await _channel.StopAsync();
    }

    /// <summary>The format and samples of a PCM WAV file.</summary>
    static (int Rate, int Channels, byte[] Data) ReadWav(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file.");
        reader.ReadInt32();
        reader.ReadChars(4);
        int rate = 0, channels = 0;
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            if (id == "data") return (rate, channels, reader.ReadBytes(size));
            var body = reader.ReadBytes(size + (size & 1));
            if (id != "fmt ") continue;
            channels = BitConverter.ToInt16(body, 2);
            rate = BitConverter.ToInt32(body, 4);
            if (BitConverter.ToInt16(body, 0) != 1 || BitConverter.ToInt16(body, 14) != 16)
                throw new InvalidDataException("Only 16-bit PCM WAV files can be played.");
        }
        throw new InvalidDataException("The WAV file has no audio.");
    }
}
