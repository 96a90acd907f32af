// IListener — the contract every listening source satisfies.
namespace Melrivan.Core;

public interface IListener
{
    /// <summary>
    /// Starts the source: speech updates arrive tagged with a Speaker through onUpdate, and
    /// failures are reported through onFailed.
    /// </summary>
    Task StartAsync(bool mic, Action<Speaker, SpeechUpdate> onUpdate,
        Action<Exception> onFailed, CancellationToken ct);

    Task StopAsync();

    /// Short statement about this listening source.
    string Note { get; }

    /// Instant-feedback label while audio takes a beat to appear.
    event Action<string> Progress;
}
