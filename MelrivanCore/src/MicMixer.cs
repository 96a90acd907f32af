/*
 * Mixes live mic audio with a reply clip into one 48 kHz mono stream. PushMic and PlayClip fill
 * state that Render drains into each output buffer: it emits the clip while one is set and queued
 * mic otherwise, and drops any mic queued during the clip. All of this state is shared under one
 * lock. The nested Converter turns interleaved device bytes into 48 kHz mono floats and carries
 * its resample position from one call to the next.
 */
namespace Melrivan.Core;

/// Mixes queued mic audio and a playable clip into one 48 kHz mono stream.
/// Render always fills the whole buffer it is given, padding with silence.
public sealed class MicMixer
{
    public const int Rate = 48000;

    private readonly object _lock = new();
    private readonly Queue<float> _mic = new();
    private float[] _clip = Array.Empty<float>();
    private int _clipPos;

    public int QueuedMic { get { lock (_lock) return _mic.Count; } }

    public event Action? ClipFinished;
    public bool ClipPlaying { get { lock (_lock) return _clip.Length > 0; } }

    /// PushMic does NO processing and NO per-sample locking: samples are
    /// queued exactly as they arrive.
    public void PushMic(ReadOnlySpan<float> samples)
    {
        lock (_lock)
        {
            foreach (var sample in samples) _mic.Enqueue(sample);
            // bound the queue: an unbounded queue backs up until Render reads
            // stale audio. past ~150 ms, trim back to the newest ~50 ms.
            if (_mic.Count > 7200) while (_mic.Count > 2400) _mic.Dequeue();
        }
    }

    public void PlayClip(float[] samples)
    {
        // Keeps the caller's array itself, not a copy, and starts again from its first sample,
        // replacing any clip in progress; an empty array counts as no clip and never raises
        // ClipFinished.
        lock (_lock) { _clip = samples; _clipPos = 0; }
    }

    public void StopClip()
    {
        // Unlike a clip that plays to its end, stopping one never raises ClipFinished.
        lock (_lock) { _clip = Array.Empty<float>(); _clipPos = 0; }
    }

    /// Drops everything queued: the clip (if any) and any stale mic. A new
    /// answer must never wait on the tail of the clip it cut off.
    public void Reset()
    {
        lock (_lock) { _mic.Clear(); _clip = Array.Empty<float>(); _clipPos = 0; }
    }

    public void Render(Span<float> output)
    {
        var finished = false;
        lock (_lock)
        {
            // This is decided once per buffer, so a clip ending mid-buffer pads the rest with
            // zeros instead of mic: 100 clip samples left in a 480-sample buffer give those 100
            // samples and then 380 zeros.
            var playing = _clip.Length > 0;
            for (var i = 0; i < output.Length; i++)
                output[i] = playing
                    ? (_clipPos < _clip.Length ? _clip[_clipPos++] : 0f)
                    // no clip: pass the queued mic through, silence when empty.
                    : (_mic.Count > 0 ? _mic.Dequeue() : 0f);
            if (playing && _clipPos >= _clip.Length)
            {
                _clip = Array.Empty<float>();
                _clipPos = 0;
                finished = true;
            }
            // while the answer plays the mic must stay CLOSED: whatever is
            // queued now is dropped rather than played after the clip.
            if (playing) _mic.Clear();
        }
        // Raised after the lock is released, on the thread calling Render, once for each clip that
        // plays to its end.
        if (finished) ClipFinished?.Invoke();
    }

    /// Interleaved device PCM to 48 kHz mono: channels are averaged and, when
    /// the device runs at another rate, linearly resampled so the clip and
    /// the device's taps meet at one rate.
    public sealed class Converter
    {
        private readonly int _rate, _channels;
        private readonly bool _isFloat;
        private readonly int _bits;
        /// <summary>
        /// Fractional read position into the mono frames, kept between Convert calls so resampling
        /// stays continuous across chunks.
        /// </summary>
        private double _pos;

        public Converter(int rate, int channels, bool isFloat, int bits)
        {
            this._rate = rate;
            this._channels = channels;
            this._isFloat = isFloat;
            this._bits = bits;
        }

        public float[] Convert(byte[] data, int bytes)
        {
            var frame = _channels * (_bits / 8);
            // Trailing bytes that don't fill a whole frame are dropped, not kept for the next
            // call.
            var frames = bytes / frame;
            if (frames == 0) return Array.Empty<float>();

            var mono = new float[frames];
            for (var f = 0; f < frames; f++)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++)
                {
                    var i = f * frame + c * (_bits / 8);
                    // Integer samples are scaled to roughly -1..1, and any non-float width other
                    // than 16 or 24 bits is read as 32-bit.
                    sum += _isFloat
                        ? BitConverter.ToSingle(data, i)
                        : _bits == 16
                            ? BitConverter.ToInt16(data, i) / 32768f
                            : _bits == 24
                                // packed 3-byte little-endian: build the top
                                // 24 bits of an int, then shift down to
                                // sign-extend.
                                ? (((data[i] << 8 | data[i + 1] << 16 | data[i + 2] << 24)) >> 8) / 8_388_608f
                                : BitConverter.ToInt32(data, i) / 2147483648f;
                }
                mono[f] = sum / _channels;
            }

            if (_rate == MicMixer.Rate) return mono;

            // Input frames per output sample: a 44100 Hz device gives 0.91875, so 441 frames yield
            // 480 samples and _pos ends at exactly 441.
            var ratio = _rate / (double)MicMixer.Rate;
            var outList = new System.Collections.Generic.List<float>((int)(frames / ratio) + 2);
            while (_pos < frames)
            {
                var i0 = (int)_pos;
                var frac = _pos - i0;
                var a = mono[i0];
                // The last frame has no neighbour in this chunk, so it is held rather than read
                // from the next chunk.
                var b = i0 + 1 < frames ? mono[i0 + 1] : mono[i0];
                outList.Add((float)(a + (b - a) * frac));
                _pos += ratio;
            }
            // Moves the leftover position onto the next chunk, so outputs stay evenly spaced
            // across calls.
            _pos -= frames;
            return outList.ToArray();
        }
    }
}
