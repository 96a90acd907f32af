/*
 * Turns interleaved capture bytes into 16 kHz mono 16-bit little-endian PCM and a peak level. Each
 * Convert call decodes every frame and averages its channels, records the loudest sample, smooths
 * with a moving average when the source rate is well above 16 kHz, and then interpolates output
 * samples. The fractional read position _pos survives between calls, so one instance should handle
 * one continuous stream with its chunks passed in order.
 */
namespace Melrivan.Core;

/// <summary>
/// Capture post-processing: mono-mix multi-channel input, downsample to 16 kHz
/// with linear interpolation, return little-endian 16-bit PCM bytes
/// Keeps the resampling position across calls so there are no boundary artefacts
/// </summary>
public sealed class AudioConverter(int sampleRate, int channels, bool isFloat, int bitsPerSample)
{
    private int _channels = channels;
    private bool _isFloat = isFloat;
    private int _bitsPerSample = bitsPerSample;
    private const int Target = 16000;
    /// <summary>
    /// Source frames consumed per output sample: 48000 Hz gives 3.0, so one output sample comes
    /// from every third input frame.
    /// </summary>
    private readonly double _step = sampleRate / (double)Target;
    private double _pos;

	/// <summary>
	/// Peak amplitude (0..1) of the last converted chunk, pre-resample. Cheap VU
	/// signal for the mic indicator — rides the same pass that already reads every
	/// sample, so it costs nothing extra on the capture thread.
	/// </summary>
	public float LastPeak { get; private set; }

    /// <summary>
    /// Only the first count bytes of data are read, so a reused capture buffer larger than the
    /// chunk is fine.
    /// </summary>
    public byte[] Convert(byte[] data, int count)
    {
        int bytesPerSample = _bitsPerSample / 8;
        // A partial trailing frame is dropped: 10 bytes of 16-bit stereo make 2 frames and leave 2
        // bytes unused.
        int frames = count / (bytesPerSample * _channels);
        if (frames == 0) return [];

        // Mono mix in float.
        float[] mono = new float[frames];
        float peak = 0f;
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++)
            {
                int off = (f * _channels + c) * bytesPerSample;
                // For 24-bit input the top byte is cast to sbyte so the sign extends, and dividing
                // by 2^23 puts the value in -1..1.
                sum += (_isFloat && _bitsPerSample == 32) ? BitConverter.ToSingle(data, off)
                     : _bitsPerSample == 16 ? BitConverter.ToInt16(data, off) / 32768f
                     : _bitsPerSample == 32 ? BitConverter.ToInt32(data, off) / 2147483648f
                     : _bitsPerSample == 24 ? ((data[off] | (data[off + 1] << 8) | ((sbyte)data[off + 2] << 16)) / 8388608f)
                     : 0f;
            }
            mono[f] = sum / _channels;
            peak = Math.Max(peak, Math.Abs(mono[f]));
        }
        LastPeak = peak;

        // Pre-filter: when the source rate is well above the target (48 kHz → 16 kHz, 3:1),
        // decimating WITHOUT an anti-aliasing lowpass folds high frequencies back into
        // audible tones — voices get "hollow". A moving average over one step attenuates
        // much of what the target rate cannot carry and costs two adds per sample.
        int pre = Math.Max(1, (int)Math.Round(_step));
        // The window is the step rounded: 48 kHz gives 3, while 16 kHz rounds to 1 and skips the
        // filter entirely.
        if (pre > 1)
        {
            float[] f2 = new float[frames];
            float acc = 0;
            for (int i = 0; i < frames; i++)
            {
                acc += mono[i];
                if (i >= pre) acc -= mono[i - pre];
                // Early frames divide by the count seen so far, so a chunk's first samples are not
                // pulled toward zero; the window restarts on every call.
                f2[i] = acc / Math.Min(i + 1, pre);
            }
            mono = f2;
        }

        // Linear interpolation resample.
        var outBuf = new List<byte>((int)(frames / _step + 2) * 2);
        while (_pos < frames)
        {
            int i = (int)Math.Floor(_pos);
            double frac = _pos - i;
            float s0 = mono[i];
            // At the chunk's last frame there is no next frame yet, so the last sample is held.
            float s1 = i + 1 < frames ? mono[i + 1] : mono[frames - 1];
            float s = (float)(s0 + (s1 - s0) * frac);
            short v = (short)Math.Clamp(s * 32767f, short.MinValue, short.MaxValue);
            outBuf.Add((byte)v);
            outBuf.Add((byte)(v >> 8));
            _pos += _step;
        }
        // Keeps only the overshoot: 1000 frames at step 3 stop at 1002, so the next chunk starts
        // reading at frame 2.
        _pos -= frames; // carry remainder into next call
        return [.. outBuf];
    }
}
