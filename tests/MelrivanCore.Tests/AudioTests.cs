/*
 * Checks the audio path in four parts: AudioConverter, which turns capture chunks into 16 kHz
 * 16-bit mono; MicMixer, which feeds a 48 kHz output with mic audio or a voice clip; MicMixer's
 * own Converter; and LoudnessGate. Pcm16 and Samples pack and unpack 16-bit samples in
 * BitConverter's byte order, so the bytes a test writes are the bytes it reads back. Each test
 * builds its own objects and shares no state.
 */
using Melrivan.Core;

namespace Melrivan.Core.Tests;

/// Capture conversion, the clip mixer and the loudness gate.
public class AudioTests
{
    /// <summary>
    /// Packs shorts in the same byte order that Samples reads back.
    /// </summary>
    static byte[] Pcm16(params short[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

    static short[] Samples(byte[] pcm) =>
        Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

    [Fact]
    public void ConverterMixesDownsamplesAndCarriesItsPositionAcrossChunks()
    {
        // 48 kHz stereo float: 1500 frames make 500 samples at 16 kHz, in one call or in two.
        var frames = Enumerable.Range(0, 1500).SelectMany(_ => new[] { 0.5f, 0.1f }).SelectMany(BitConverter.GetBytes).ToArray();
        // 48 kHz stereo 32-bit float. The 3:1 rate ratio turns 1500 frames into 500 samples.
        var whole = new AudioConverter(48000, 2, true, 32).Convert(frames, frames.Length);
        Assert.Equal(500, whole.Length / 2);
        // Each frame mixes to 0.3, which comes to about 9830 in 16 bits; the range allows rounding
        // either way.
        Assert.All(Samples(whole), s => Assert.InRange(s, 9829, 9831));  // (0.5 + 0.1) / 2

        var split = new AudioConverter(48000, 2, true, 32);
        // 1000 frames of 8 bytes (two 4-byte floats) first, then the last 500. 1000 frames don't
        // divide by 3, so the total stays 500 only if the resampling position carries across
        // calls.
        var first = split.Convert(frames, 1000 * 8);
        var rest = split.Convert(frames[(1000 * 8)..], 500 * 8);
        Assert.Equal(500, (first.Length + rest.Length) / 2);
        // LastPeak is the peak of the mixed mono audio, 0.3, checked to three decimals.
        Assert.Equal(0.3f, split.LastPeak, 3);
    }

    [Fact]
    public void ConverterReadsTwentyFourAndSixteenBitSamples()
    {
        // Little-endian 24-bit 0xC00000 is -0x400000, half of full scale, and comes out as -16383.
        byte[] neg24 = [0x00, 0x00, 0xC0];                              // -0.5 at 24 bits
        Assert.Equal([-16383], Samples(new AudioConverter(16000, 1, false, 24).Convert(neg24, 3)));
        var mono16 = new AudioConverter(16000, 1, false, 16);
        // Five bytes hold two whole 16-bit frames and half of a third. 1000 comes back as 999, so
        // the value is scaled and not copied.
        Assert.Equal([999, -999], Samples(mono16.Convert(Pcm16(1000, -1000, 7), 5)));   // the half frame is dropped
        // A single byte is less than a frame, so nothing comes out.
        Assert.Empty(mono16.Convert(Pcm16(1), 1));
    }

    [Fact]
    public void MixerPlaysTheMicUntilAClipThenDropsMicQueuedDuringIt()
    {
        var mixer = new MicMixer();
        var finished = 0;
        mixer.ClipFinished += () => finished++;
        mixer.PushMic([0.1f, 0.2f]);
        var output = new float[3];
        mixer.Render(output);
        Assert.Equal([0.1f, 0.2f, 0f], output);

        // While the clip plays, the mic sample pushed meanwhile is dropped (QueuedMic is 0), and
        // the output past the clip's end is silence.
        mixer.PlayClip([0.9f, 0.8f]);
        mixer.PushMic([0.3f]);
        mixer.Render(output);
        Assert.Equal([0.9f, 0.8f, 0f], output);                         // the rest is silence, not mic
        // ClipFinished fires once when the clip runs out inside a render.
        Assert.Equal(1, finished);
        Assert.False(mixer.ClipPlaying);
        Assert.Equal(0, mixer.QueuedMic);

        mixer.PlayClip([0.5f]);
        // Stopping a clip before it is rendered doesn't raise ClipFinished.
        mixer.StopClip();
        mixer.Render(output);
        Assert.Equal(1, finished);

        // 8000 samples at 48 kHz is about 167 ms, over the bound, so only 2400 samples (50 ms at
        // 48 kHz) stay queued.
        mixer.PushMic(new float[8000]);                                 // past ~150 ms only the newest ~50 ms stay
        Assert.Equal(2400, mixer.QueuedMic);
    }

    [Fact]
    public void MixerConverterResamplesDeviceAudioTo48k()
    {
        var stereo = Enumerable.Range(0, 240).SelectMany(_ => new short[] { 16384, 0 }).SelectMany(BitConverter.GetBytes).ToArray();
        // 24 kHz stereo 16-bit: 240 frames double to 480 at 48 kHz. Channels 0.5 and 0 average to
        // 0.25.
        var converter = new MicMixer.Converter(24000, 2, false, 16);
        var mono = converter.Convert(stereo, stereo.Length);
        Assert.Equal(480, mono.Length);
        Assert.All(mono, s => Assert.Equal(0.25f, s, 3));
        byte[] packed = [0x00, 0x00, 0x80];                             // -1 at 24 bits
        // Little-endian 0x800000 is the lowest 24-bit value and maps to exactly -1.
        Assert.Equal(-1f, new MicMixer.Converter(48000, 1, false, 24).Convert(packed, 3)[0]);
    }

    [Fact]
    public void LoudnessGatePassesSpeechOverAnAdaptiveFloor()
    {
        // 320 samples alternating ±amplitude: 20 ms at 16 kHz, with an RMS equal to the amplitude.
        byte[] Tone(short amplitude) => Pcm16(Enumerable.Range(0, 320).Select(i => (short)(i % 2 == 0 ? amplitude : -amplitude)).ToArray());
        var gate = new LoudnessGate();
        // Silence, and a 350 tone under the minimum of 400, don't count as speech.
        Assert.False(gate.IsSpeech(new byte[640]));
        Assert.False(gate.IsSpeech(Tone(350)));                         // under 400
        Assert.True(gate.IsSpeech(Tone(3000)));
        var noisy = new LoudnessGate();
        // 2000 frames of steady hum (40 s) raise the floor. The same level then fails, while four
        // times that level still passes.
        for (var i = 0; i < 2000; i++) noisy.IsSpeech(Tone(1500));       // a steady hum raises the floor
        Assert.False(noisy.IsSpeech(Tone(1500)));
        Assert.True(noisy.IsSpeech(Tone(6000)));
    }
}
