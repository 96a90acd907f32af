/*
 * Flags a chunk as speech when its RMS loudness exceeds both 400 and three times a noise floor
 * that adapts to the audio.
 */
namespace Melrivan.Core;

/// <summary>
/// Not a voice detector: treats audio as speech when its RMS loudness rises well above an adaptive noise floor.
/// </summary>
public sealed class LoudnessGate : ISpeechGate
{
    private double _floor = 300;

    public bool IsSpeech(byte[] pcm)
    {
        double sum = 0;
        var samples = pcm.Length / 2;
        for (var i = 0; i < samples; i++)
        {
            double s = BitConverter.ToInt16(pcm, i * 2);
            sum += s * s;
        }
        var rms = samples == 0 ? 0 : Math.Sqrt(sum / samples);
        // The floor drops quickly toward quieter audio but rises slowly toward louder audio; with
        // a floor of 300 the threshold is 900.
        _floor = rms < _floor ? _floor * 0.8 + rms * 0.2 : _floor * 0.995 + rms * 0.005;
        return rms > Math.Max(400, _floor * 3);
    }
}
