/*
 * Holds a speech key read from JSON, with its optional session, limits and expiry, and decides
 * when the key needs replacing. A key's life is measured from when this object was made, using the
 * parsed expiry time or ten minutes.
 */
using System.Text.Json.Serialization;

namespace Melrivan.Core;

/// <summary>
/// A Soniox key to listen with. The model "on-device" needs no key.
/// </summary>
public sealed record SpeechToken(
    [property: JsonPropertyName("api_key")] string ApiKey,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("model")] string Model)
{
    public static readonly SpeechToken OnDevice = new("", "", "on-device");

    [JsonPropertyName("session")]
    public string? Session { get; init; }

    [JsonPropertyName("seconds")]
    public int? Seconds { get; init; }

    [JsonPropertyName("listen_left_seconds")]
    public int? ListenLeftSeconds { get; init; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    /// <summary>When this token was received: the key's life runs from here.</summary>
    [JsonIgnore]
    public DateTime ReceivedAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// True if the temporary key is close to the end of its life (or its time
    /// has already passed). Used to refresh it with a new one.
    /// </summary>
    public bool ExpiresSoon(TimeSpan margin)
    {
        // The on-device token has an empty key, so it never needs refreshing.
        if (ApiKey.Length == 0) return false;
        var lifetime = TimeSpan.FromMinutes(10);
        if (DateTime.TryParse(ExpiresAt, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var e))
        {
            // The life is clamped to 1–60 minutes, e.g. an expiry 2 hours away counts as 60
            // minutes and one already past counts as 1.
            lifetime = TimeSpan.FromTicks(Math.Clamp((e - ReceivedAt).Ticks,
                TimeSpan.FromMinutes(1).Ticks, TimeSpan.FromMinutes(60).Ticks));
        }
        // With a 5-minute life and a 1-minute margin, this turns true 4 minutes after receipt.
        return DateTime.UtcNow + margin >= ReceivedAt + lifetime;
    }
}
