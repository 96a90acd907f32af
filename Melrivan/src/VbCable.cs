/*
 * Finds the audio devices the voice-clip router needs: VB-Cable's playback end, "CABLE Input",
 * which the clips and the microphone are mixed into, and the user's real microphone, which is
 * never the cable's own recording end, "CABLE Output".
 */
using NAudio.CoreAudioApi;

namespace Melrivan;

/// <summary>The VB-Cable virtual cable and the real microphone beside it.</summary>
static class VbCable
{
    /// <summary>VB-Cable's active playback device, or null when it isn't installed.</summary>
    public static MMDevice? CableInput()
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .FirstOrDefault(d => d.FriendlyName.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The default communications microphone, unless that is the cable's output; then another
    /// active microphone that isn't the cable, or null when there is none.
    /// </summary>
    public static MMDevice? RealMic()
    {
        using var devices = new MMDeviceEnumerator();
        if (devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            && devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) is { } mic && !IsCable(mic))
            return mic;
        return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault(d => !IsCable(d));
    }

    static bool IsCable(MMDevice device) => device.FriendlyName.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase);
}
