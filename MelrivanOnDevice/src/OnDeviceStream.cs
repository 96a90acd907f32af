/*
 * Live transcription on this machine. Append converts 16-bit PCM to float samples and queues them.
 * A long-running loop started by StartAsync feeds them to a sherpa-onnx streaming recognizer,
 * raises Updated with live text as it changes, and decides when a line has ended. With a
 * LineFinisher, its voice detector drives that decision and the line's buffered audio goes through
 * its second pass; without one, the recognizer's endpoint and text stability decide. StopAsync or
 * DisposeAsync completes the queue so the loop drains it, flushes the last words and raises Ended,
 * with null on a normal stop or an error message. Sample counters are positions at 16 kHz since
 * the stream began.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Melrivan.Core;

namespace Melrivan.OnDevice;

/// <summary>An <see cref="ISpeechStream"/> that transcribes on this computer. The audio goes into a queue; a recognizer drains the queue on its own thread and reports what it heard.</summary>
public sealed class OnDeviceStream : ISpeechStream, IAsyncDisposable
{
    readonly OnDeviceModel model;
    const int Rate = 16000;
    readonly string folder;
    readonly LineFinisher? finisher;

    /// <summary>How much earlier than the pause setting the recognizer is told a line has ended, in seconds.</summary>
    public const double ModelLag = 0.15;

    /// <summary>Opens a stream that will transcribe with the given model.</summary>
    public OnDeviceStream(OnDeviceModel model, string folder, LineFinisher? finisher = null)
    {
        this.model = model; this.folder = folder; this.finisher = finisher;
        // Holds up to 1000 chunks. When decoding lags, the oldest audio is discarded, so writing
        // never waits and captions stay close to real time.
        _audio = Channel.CreateBounded<float[]>(new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest });
        _cts = new();
        PauseSeconds = 0.8;
        MaxLineSeconds = 25;
        StopWait = TimeSpan.FromSeconds(3);
    }

    /// <summary>The silence, in seconds, that ends a line.</summary>
    public double PauseSeconds { get; set; }
    /// <summary>
    /// The default 0.8 s pause gives 0.65 s, while a 0.5 s setting would give 0.35 s, which the 0.4
    /// s floor raises. Pause is read once, when StartAsync builds the recognizer, so later
    /// PauseSeconds changes reach only the loop's own checks.
    /// </summary>
    double Pause => Math.Max(0.4, PauseSeconds - ModelLag);

    /// <summary>A line that runs this long is ended anyway.</summary>
    public double MaxLineSeconds { get; set; }

    public event Action<SpeechUpdate>? Updated;
    public event Action<string?>? Ended;

    /// <summary>Raised for each finished line: the live text, the finished text, and the seconds finishing it took.</summary>
    public event Action<string, string?, double>? LineFinished;

    /// <summary>Time the model spent decoding over the whole stream.</summary>
    public TimeSpan DecodeTime { get; private set; }

    /// <summary>How long Stop waits for the decoding loop to finish before giving up on what is not done.</summary>
    public TimeSpan StopWait { get; set; }

    readonly Channel<float[]> _audio;
    readonly CancellationTokenSource _cts;
    Task? _loop;
    volatile bool _stopping;

    public async Task StartAsync(SpeechToken token, string language, IReadOnlyList<string> terms, CancellationToken ct = default)
    {
        // The recognizer is created off the calling thread (loading a model reads hundreds of MB off disk); the decoding loop gets its own long-running worker.
        var recognizer = await Task.Run(() => OnDeviceEngine.Get(model, folder, Pause, MaxLineSeconds), ct);
        // StopAsync waits on this task. The loop ends when the queue is completed and drained, or
        // when the token is cancelled while the queue is empty.
        _loop = Task.Factory.StartNew(() => Run(recognizer),
            TaskCreationOptions.LongRunning);
    }

    /// <summary>Queues 16-bit little-endian PCM. If decoding falls far behind, the oldest audio is dropped.</summary>
    public void Append(byte[] pcm)
    {
        // Audio arriving after a stop is dropped. An odd trailing byte is ignored, because the
        // length is halved with integer division.
        if (pcm.Length < 2 || _stopping) return;
        var floats = new float[pcm.Length / 2];
        for (int i = 0; i < floats.Length; i++)
        {
            // Dividing by 32768 maps the signed 16-bit range to floats from -1 up to just under 1.
            floats[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        }
        // Before StartAsync, chunks simply wait in the queue; once the writer is completed,
        // TryWrite fails and the chunk is lost.
        _audio.Writer.TryWrite(floats);
    }

    void Run(SherpaOnnx.OnlineRecognizer recognizer)
    {
        string? failed = null;
        using var stream = recognizer.CreateStream();
        long total = 0;          // samples fed to the model
        long lineStart = 0;      // sample where the current line began
        long lastChange = 0;     // sample at which the text last changed
        string last = "";
        // The audio of the line in progress, for the finishing pass; at most 35 s.
        var lineBuffer = new List<float>(10 * Rate);
        using var vad = finisher?.NewVad();
        // 512 samples is 32 ms at 16 kHz.
        var voiceChunk = new List<float>();    // samples not yet fed to the VAD (it takes 512 at a time)
        // -1 means no voice seen yet. lineVoiceStart belongs to the current line only when it is
        // at or after lineStart.
        long lastVoice = -1, lineVoiceStart = -1;
        DateTime lastFrame = DateTime.UtcNow, nextFill = DateTime.UtcNow;
        var decodeWatch = Stopwatch.StartNew();
        try
        {
            var reader = _audio.Reader;
            while (true)
            {
                float[]? chunk = null;
                if (!reader.TryRead(out chunk))
                {
                    if (_cts.IsCancellationRequested) break;
                    // Nothing in the queue: wait briefly for more audio, but keep going without it.
                    var wait = reader.WaitToReadAsync().AsTask();
                    // Waits at most 100 ms. A completed, empty queue ends the loop, so the flush
                    // after it still runs.
                    if (!wait.Wait(100)) chunk = null; // nothing yet — go on with silence
                    else if (!wait.Result) break;
                    else reader.TryRead(out chunk);
                }

                if (chunk is not null) lastFrame = nextFill = DateTime.UtcNow;
                else
                {
                    // When the audio stops arriving, feed silence so the line can still end.
                    if (DateTime.UtcNow - lastFrame <= TimeSpan.FromMilliseconds(300)) continue;
                    // Silence is filled only after 300 ms without real audio, then in steps at
                    // least 100 ms apart, each sized to the time since the last fill and capped at
                    // half a second. A 250 ms gap gives 4000 zero samples.
                    var gap = DateTime.UtcNow - nextFill;
                    if (gap < TimeSpan.FromMilliseconds(100)) continue;
                    chunk = new float[(int)Math.Min(gap.TotalMilliseconds, 500) * Rate / 1000];
                    nextFill = DateTime.UtcNow;
                }
                stream.AcceptWaveform(Rate, chunk);
                total += chunk.Length;
                lineBuffer.AddRange(chunk);
                // Caps the kept audio at 35 s (560,000 samples) by dropping the oldest.
                if (lineBuffer.Count > 35 * Rate) lineBuffer.RemoveRange(0, lineBuffer.Count - 35 * Rate);
                if (vad is not null)
                {
                    voiceChunk.AddRange(chunk);
                    int used = 0;
                    // The detector gets whole 512-sample blocks; leftovers stay in voiceChunk for
                    // the next chunk.
                    for (; used + 512 <= voiceChunk.Count; used += 512)
                    {
                        vad.AcceptWaveform(voiceChunk.GetRange(used, 512).ToArray());
                        if (vad.IsSpeechDetected())
                        {
                            // The absolute position of this block's end. If voiceChunk holds 1200
                            // samples and total is 10000, the first block ends 688 samples before
                            // the newest, at sample 9312.
                            lastVoice = total - (voiceChunk.Count - used - 512);
                            // Records the first voiced block since the line began.
                            if (lineVoiceStart < lineStart) lineVoiceStart = lastVoice;
                        }
                    }
                    voiceChunk.RemoveRange(0, used);
                    while (!vad.IsEmpty()) vad.Pop(); // speech segments are not used
                }

                // DecodeTime counts only decoding and the checks that follow, not the wait for
                // audio.
                var mark = decodeWatch.Elapsed;
                while (recognizer.IsReady(stream))
                {
                    recognizer.Decode(stream);
                }
                var result = recognizer.GetResult(stream);
                var text = result.Text.Trim();
                if (text != last)
                {
                    // Measured in samples fed, filled silence included, so stalled text ages even
                    // when the microphone goes quiet.
                    lastChange = total;
                }

                bool endOfLine;
                if (vad is not null)
                {
                    double sinceVoice = lastVoice < 0 ? double.MaxValue : (total - lastVoice) / (double)Rate;
                    bool voicedThisLine = lastVoice >= lineStart && lineVoiceStart >= lineStart;
                    double sinceChange = (total - lastChange) / (double)Rate;
                    var languages = model.Languages;
                    // With the defaults of 0.8 s and 25 s, a line with text ends when any one of
                    // these holds: voice has been silent 0.55 s and the text unchanged for 0.25 s;
                    // the line has run 25 s; an English-only model reports an endpoint; or the
                    // text has not changed for 1.4 s.
                    endOfLine =
                        text.Length > 0 && voicedThisLine && sinceChange >= 0.25 && sinceVoice >= Math.Max(0.3, PauseSeconds - 0.25)
                        || text.Length > 0 && (total - lineStart) / (double)Rate >= MaxLineSeconds
                        || languages is { Length: 1 } && languages[0] == "en" && text.Length > 0 && recognizer.IsEndpoint(stream)
                        || text.Length > 0 && sinceChange >= PauseSeconds + 0.6;
                }
                else
                {
                    // Without a detector, the line ends at the recognizer's endpoint, or once text
                    // has stayed unchanged for the pause plus 0.2 s, which is 1.0 s by default.
                    endOfLine = recognizer.IsEndpoint(stream) || text.Length > 0 && (total - lastChange) / (double)Rate >= PauseSeconds + 0.2;
                }
                DecodeTime += decodeWatch.Elapsed - mark;

                // A long stretch with no words: start the model afresh once there has been no voice for a second.
                if (text.Length == 0 && !endOfLine && (total - lineStart) / (double)Rate >= MaxLineSeconds)
                {
                    // Resets only when no voice has been heard, or the last voice is more than
                    // 16000 samples (one second) back, so a word just starting is not cut.
                    if (lastVoice < 0 || total - lastVoice > Rate)
                    {
                        recognizer.Reset(stream);
                        lineStart = total;
                    }
                }
                // While nothing is said, the buffer is cut back to its last second once it passes
                // two, so the finishing pass does not receive long silence.
                if (text.Length == 0 && !endOfLine && lineBuffer.Count > 2 * Rate && lineVoiceStart < lineStart)
                    lineBuffer.RemoveRange(0, lineBuffer.Count - Rate);

                if (endOfLine)
                {
                    // Keep the line's audio from shortly before its first voice.
                    if (lineVoiceStart >= lineStart)
                    {
                        // Keeps 9600 samples (0.6 s) before the first voice. With voice at sample
                        // 100000 and total 140000, it keeps 49600 samples if the buffer has that
                        // many.
                        int keep = (int)Math.Min(lineBuffer.Count, total - lineVoiceStart + 9600);
                        if (keep < lineBuffer.Count) lineBuffer.RemoveRange(0, lineBuffer.Count - keep);
                    }
                    if (text.Length > 0)
                    {
                        // A null result still sends an empty final update, so listeners learn the
                        // line closed.
                        var finished = FinishLine(text, lineBuffer);
                        if (finished is not null)
                            Updated?.Invoke(new SpeechUpdate([Piece(finished, result, lineStart, total, true)], [], true));
                        else
                            Updated?.Invoke(new SpeechUpdate([], [], true));
                    }
                    // The reset, the new lineStart and the cleared last go together, so timestamps
                    // and the change check start fresh for the next line.
                    recognizer.Reset(stream);
                    lineStart = total;
                    last = "";
                    // Keeps the last half second (8000 samples) as lead-in audio for the next
                    // line.
                    if (lineBuffer.Count > Rate / 2) lineBuffer.RemoveRange(0, lineBuffer.Count - Rate / 2);
                }
                else if (text != last)
                {
                    last = text;
                    // Live text is styled for the model's languages and is not final. An empty
                    // result sends no piece, clearing what was shown.
                    SpeechPiece[] live = text.Length == 0 ? [] : [Piece(TextStyle.Live(text, model.Languages), result, lineStart, total, false)];
                    Updated?.Invoke(new SpeechUpdate([], live, false));
                }
            }

            // Flush what the model still holds with half a second of silence.
            stream.AcceptWaveform(Rate, new float[Rate / 2]);
            // Marks input as finished so the recognizer gives up what it still holds; the half
            // second of zeros before it lets the last word complete.
            stream.InputFinished();
            while (recognizer.IsReady(stream))
            {
                recognizer.Decode(stream);
            }
            var tail = recognizer.GetResult(stream);
            if (tail.Text.Trim().Length > 0)
            {
                var finished = FinishLine(tail.Text.Trim(), lineBuffer);
                if (finished is not null)
                    Updated?.Invoke(new SpeechUpdate([Piece(finished, tail, lineStart, total, true)], [], true));
            }
        }
        catch (Exception x)
        {
            // Any failure ends the loop, and its message goes out through Ended instead of as an
            // exception.
            failed = "On-device speech recognition stopped: " + x.Message;
        }
        Ended?.Invoke(failed);
    }

    /// <summary>The finished text of a line: the finishing pass when there is one, otherwise the live text tidied up.</summary>
    string? FinishLine(string live, List<float> audio)
    {
        var watch = Stopwatch.StartNew();
        string? finished;
        if (finisher is null) finished = TextStyle.Finish(live, model.Languages);
        else
        {
            // A finisher that throws falls back to the tidied live text, so one bad line does not
            // stop the stream.
            try { finished = finisher.Finish(audio.ToArray(), TextStyle.Live(live, model.Languages), model.Languages); }
            catch { finished = TextStyle.Finish(live, model.Languages); }
        }
        // Fires for every finished line; the seconds include any fallback.
        LineFinished?.Invoke(TextStyle.Finish(live, model.Languages), finished, watch.Elapsed.TotalSeconds);
        return finished;
    }

    static SpeechPiece Piece(string text, SherpaOnnx.OnlineRecognizerResult result, long lineStart, long fed, bool final)
    {
        // Sample positions become milliseconds, so lineStart 48000 is 3000 ms. Token timestamps
        // are treated as seconds since the last reset and offset by the line start. The end adds
        // 80 ms after the last token; with no timestamps, the span runs to the samples fed.
        int startMs = (int)(lineStart * 1000 / Rate);
        var times = result.Timestamps;
        int from = times.Length != 0 ? startMs + (int)(times[0] * 1000f) : startMs;
        int to = times.Length != 0 ? startMs + (int)(times[^1] * 1000f) + 80 : (int)(fed * 1000 / Rate);
        // A leading space separates non-CJK text from the previous piece; CJK text joins directly.
        if (text.Length > 0 && !TextStyle.IsCjk(text[0])) text = " " + text;
        return new SpeechPiece(text, from, to, final);
    }

    public async Task StopAsync()
    {
        // The flag drops further Append calls, and completing the writer lets the loop drain,
        // flush and raise Ended. The token is cancelled after that, or after StopWait, whichever
        // comes first.
        _stopping = true;
        _audio.Writer.TryComplete();
        if (_loop is not null) await Task.WhenAny(_loop, Task.Delay(StopWait));
        _cts.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        // Unlike StopAsync, it cancels at once and waits at most one second for the loop.
        _stopping = true; _audio.Writer.TryComplete(); _cts.Cancel();
        if (_loop is not null) await Task.WhenAny(_loop, Task.Delay(1000));
    }
}
