/*
 * Checks values that need no server. PlanStatus is read from the service's snake_case JSON and
 * gives the text and numbers built from it. Also covered: version comparison for updates,
 * ListenTime formatting, and SpeechToken expiry.
 */
using System.Text.Json;
using Melrivan.Core;

namespace Melrivan.Core.Tests;

/// The plan's words, the update check, listening time and speech keys.
public class PlanTests
{
    [Fact]
    public void PlanIsReadFromTheServicesNames()
    {
        // Fields use the service's snake_case names; "too_many_macs" reads into TooManyDevices.
        var plan = JsonSerializer.Deserialize<PlanStatus>("""
            {"pro_left":3,"free_left":2,"free_total":5,"total_left":5,"sales_open":true,"listen_left_seconds":3700,
             "packs":[{"plan":"pro","left":3,"total":10,"too_many_macs":true}],"latest_version":{"windows":"1.10"}}
            """)!;
        Assert.Equal("3 Pro answers · 2 of 5 free answers left", plan.Summary);
        Assert.True(plan.Packs[0].TooManyDevices);
        // 3700 seconds shared by 2 streams is 1850 s, which floors to 30 minutes; with 0 streams
        // the result is null.
        Assert.Equal(30, plan.ListenMinutesLeft(2));
        Assert.Null(plan.ListenMinutesLeft(0));
        // "1.10" is newer than "1.9" by number and not by text, and it equals "1.10.0".
        Assert.True(plan.UpdateAvailable("1.9"));
        Assert.False(plan.UpdateAvailable("1.10.0"));
        // This status still has answers left, and OutMessage is empty.
        Assert.Equal("", plan.OutMessage);
    }

    [Fact]
    public void OutMessageFollowsWhyTheAnswersRanOut()
    {
        // FreeReason chooses the message, and "closed" changes with SalesOpen.
        Assert.StartsWith("Free answers for new computers", new PlanStatus { FreeReason = "network" }.OutMessage);
        Assert.EndsWith("Answer packs go on sale soon.", new PlanStatus { FreeReason = "closed" }.OutMessage);
        Assert.EndsWith("Top up with an answer pack to keep going.", new PlanStatus { FreeReason = "closed", SalesOpen = true }.OutMessage);
        Assert.Equal("You've used all your free answers. Answer packs go on sale soon.", new PlanStatus().OutMessage);
        Assert.Equal("No answers left.", new PlanStatus().Summary);
    }

    [Fact]
    public void VersionsCompareByNumericParts()
    {
        Assert.True(PlanStatus.IsNewer("1.10", "1.9"));
        // A missing trailing part counts as zero, and a "-beta" suffix doesn't make a version
        // newer.
        Assert.False(PlanStatus.IsNewer("1.1", "1.1.0"));
        Assert.False(PlanStatus.IsNewer("1.2-beta", "1.2"));
        // A newer Mac version alone offers no update here.
        Assert.False(new PlanStatus { LatestVersion = new() { Mac = "9.0" } }.UpdateAvailable("1.0.0"));
    }

    /// <summary>
    /// Negative values and anything under 60 s read as "under 1 min"; whole hours drop the minutes.
    /// </summary>
    [Theory]
    [InlineData(-5, "under 1 min")]
    [InlineData(59, "under 1 min")]
    [InlineData(300, "5 min")]
    [InlineData(3600, "1 h")]
    [InlineData(3900, "1 h 5 min")]
    public void ListenTimeReadsAsHoursAndMinutes(int seconds, string text) => Assert.Equal(text, ListenTime.Format(seconds));

    [Fact]
    public void SpeechKeysExpireByTheirOwnClampedLife()
    {
        // The on-device token never expires soon, even within an hour.
        Assert.False(SpeechToken.OnDevice.ExpiresSoon(TimeSpan.FromHours(1)));
        var token = JsonSerializer.Deserialize<SpeechToken>("""{"api_key":"k","url":"ws://127.0.0.1/speech","model":"m","session":"s","seconds":300}""")!;
        Assert.Equal("s", token.Session);
        // With no ExpiresAt the token lives ten minutes, so 9 minutes ahead is not soon and 10 is.
        Assert.False(token.ExpiresSoon(TimeSpan.FromMinutes(9)));      // no expiry: ten minutes
        Assert.True(token.ExpiresSoon(TimeSpan.FromMinutes(10)));
        // With expiry 5 minutes away, a 1-minute window is not soon and a 6-minute window is.
        var soon = token with { ExpiresAt = DateTime.UtcNow.AddMinutes(5).ToString("o") };
        Assert.False(soon.ExpiresSoon(TimeSpan.FromMinutes(1)));
        Assert.True(soon.ExpiresSoon(TimeSpan.FromMinutes(6)));
        var past = token with { ExpiresAt = DateTime.UtcNow.AddHours(-1).ToString("o") };
        // A time already past counts as at least a minute away: a zero window is not soon, and 61
        // s is.
        Assert.False(past.ExpiresSoon(TimeSpan.Zero));                // at least a minute
        Assert.True(past.ExpiresSoon(TimeSpan.FromSeconds(61)));
    }
}
