/*
 * Runs MelrivanApi against a StandIn server that each test starts fresh and disposes through await
 * using, so no answer or listening counts carry between tests. The first test streams one answer,
 * then checks the count going down and the device id kept in the secrets store. The second checks
 * that fixed lines come back under the ids they were sent with. The third starts a server with no
 * free answers and no listening time, and expects each refusal as its own exception type carrying
 * the plan status.
 */
using Melrivan.Core;
using Melrivan.Example;
using MelrivanServer;

namespace Melrivan.Core.Tests;

/// MelrivanApi against the service stand-in.
public class ApiTests
{
    /// <summary>
    /// The first entry of ConvMode.All; the profile and user message below are built for it.
    /// </summary>
    static readonly ConvMode Interview = ConvMode.All[0];

    [Fact]
    public async Task AnswerStreamsInPiecesAndCountsDownOnTheKeptDevice()
    {
        await using var server = await StandIn.StartAsync();
        var secrets = new MemorySecrets();
        var api = new MelrivanApi(server.Address, secrets);
        // A device the server hasn't seen starts with five answers left in all.
        Assert.Equal(5, (await api.StatusAsync()).TotalLeft);

        var profile = Prompt.Profile("", "Ten years of Go.", "Platform engineer.", "", "", Interview);
        var user = Prompt.UserMessage("", "How would you scale our clusters?", false, Interview);
        var deltas = new List<string>();
        // The returned number is the answers left once this one is spent, so 5 becomes 4.
        var left = await api.AnswerAsync(profile, user, 3, deltas.Add, CancellationToken.None, "interview", AskKind.Answer, null);

        Assert.Equal(4, left);
        // More than one delta shows the text arrived in pieces and not as one block.
        Assert.True(deltas.Count > 1);
        var text = string.Concat(deltas);
        Assert.StartsWith("**On \"How would you scale our clusters?\":**", text);
        Assert.Contains("JOB AD", text);
        // HiddenLines.Angles takes out the lines not meant for display, and the question's word
        // must be among them.
        Assert.Contains("clusters", HiddenLines.Angles(text));
        // The id made on first use is kept, so a new client is the same device.
        Assert.NotNull(secrets.Get("device"));
        // The same secrets give the same device, so a new client still sees 4; fresh MemorySecrets
        // are a new device and see 5 again.
        Assert.Equal(4, (await new MelrivanApi(server.Address, secrets).StatusAsync()).FreeLeft);
        Assert.Equal(5, (await new MelrivanApi(server.Address, new MemorySecrets()).StatusAsync()).FreeLeft);
    }

    [Fact]
    public async Task FixesComeBackByLineId()
    {
        await using var server = await StandIn.StartAsync();
        var api = new MelrivanApi(server.Address, new MemorySecrets());
        var fixedLines = await api.FixLinesAsync([("1", "we run kubernetes at scale"), ("2", "sounds good")], ["Them: hi"],
            "Names and terms that may come up: Kubernetes", "interview");
        // Only the term named in the context is respelled; line "2" comes back unchanged.
        Assert.Equal("we run Kubernetes at scale", fixedLines!["1"]);
        Assert.Equal("sounds good", fixedLines["2"]);
    }

    [Fact]
    public async Task RefusalsBecomeTheirExceptions()
    {
        // With no free answers and no listening seconds, every request below is refused.
        await using var server = await StandIn.StartAsync(new StandInOptions { FreeAnswers = 0, FreeListenSeconds = 0 });
        var api = new MelrivanApi(server.Address, new MemorySecrets());

        // A key the server doesn't know is refused with the base MelrivanException and a readable
        // message.
        var refused = await Assert.ThrowsAsync<MelrivanException>(() => api.ActivateAsync("ABCD-1234"));
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));

        // The message is the status's OutMessage, so a caller can show either one.
        var out_ = await Assert.ThrowsAsync<OutOfAnswersException>(() => api.AnswerAsync("", "Why?", 3, _ => { },
            CancellationToken.None, "interview", AskKind.Answer, null));
        Assert.Equal(0, out_.Status.TotalLeft);
        Assert.Equal(out_.Status.OutMessage, out_.Message);

        // The listening refusal is marked UsedUp and reports zero seconds left.
        var limit = await Assert.ThrowsAsync<ListenLimitException>(() => api.SpeechTokenAsync(CancellationToken.None));
        Assert.True(limit.UsedUp);
        Assert.Equal(0, limit.Status.ListenLeftSeconds);
    }
}
