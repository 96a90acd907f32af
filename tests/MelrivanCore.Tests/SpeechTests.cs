/*
 * Tests a speech stream and a speech channel against a local test server, feeding them synthetic
 * PCM built by Speech and checking the updates they raise. Each test starts its own server, gets a
 * speech token through MelrivanApi, starts the stream or channel, and appends 100 ms chunks. It
 * then waits with SessionTests.Until for the expected update and stops. Updates go into concurrent
 * queues so handlers on any thread can add to them.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Melrivan.Core;
using Melrivan.Example;
using MelrivanServer;

namespace Melrivan.Core.Tests;

/// SonioxStream and SpeechChannel against the speech websocket stand-in.
public class SpeechTests
{
    /// 16 kHz mono 16-bit PCM: a loud tone, then silence, in 100 ms chunks.
    static byte[][] Speech(int toneMs, int quietMs)
    {
        // At 16 samples per ms and 2 bytes per sample, each ms takes 32 bytes. Speech(400, 1000)
        // gives 44800 bytes: 6400 tone samples at amplitude 8000, then zeros.
        var pcm = new byte[(toneMs + quietMs) * 32];
        for (var i = 0; i < toneMs * 16; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0)));
        // 3200 bytes are 1600 samples, or 100 ms, so the 44800-byte example splits into 14 chunks.
        return pcm.Chunk(3200).ToArray();
    }

    static Task<SpeechToken> TicketAsync(StandIn server) =>
        new MelrivanApi(server.Address, new MemorySecrets()).SpeechTokenAsync(CancellationToken.None);

    [Fact]
    public async Task LoudStretchIsLiveThenFinalWithEndpointAndMeaning()
    {
        await using var server = await StandIn.StartAsync();
        await using var stream = new SonioxStream { EndpointMs = 500, TranslateTo = "de" };
        var updates = new ConcurrentQueue<SpeechUpdate>();
        stream.Updated += updates.Enqueue;
        await stream.StartAsync(await TicketAsync(server), "en", ["Kubernetes"]);
        foreach (var chunk in Speech(400, 1000)) stream.Append(chunk);
        await SessionTests.Until(() => updates.Any(u => u.Endpoint));
        await stream.StopAsync();

        var all = updates.ToList();
        var firstLive = all.FindIndex(u => u.Live.Any(p => p.Text == " Kubernetes" && !p.IsFinal));
        var final = all.FindIndex(u => u.Finals.Count > 0);
        // FindIndex gives -1 when no match exists, which falls outside the range. So the
        // vocabulary term must show up as a non-final live piece strictly before the first update
        // carrying finals.
        Assert.InRange(firstLive, 0, final - 1);
        Assert.Equal(new SpeechPiece(" Kubernetes", 0, 400, true), Assert.Single(all.SelectMany(u => u.Finals)));
        Assert.Contains("Kubernetes", all[final].MeaningFinal);
        Assert.True(all.FindIndex(u => u.Endpoint) > final);
    }

    [Fact]
    public async Task BadKeyEndsTheStreamWithTheReason()
    {
        await using var server = await StandIn.StartAsync();
        await using var stream = new SonioxStream();
        var ended = new TaskCompletionSource<string?>();
        stream.Ended += reason => ended.TrySetResult(reason);
        // The record copy swaps in a key the server never issued. StartAsync still completes, and
        // the rejection reaches the test only through Ended.
        await stream.StartAsync(await TicketAsync(server) with { ApiKey = "never-issued" }, "en", []);

        var reason = await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Contains("401", reason);
        Assert.Contains("unauthorized", reason);
    }

    [Fact]
    public async Task ChannelHandsOverBeforeTheTicketEndsAndHandsTheOldOneBack()
    {
        await using var server = await StandIn.StartAsync(new StandInOptions { TicketSeconds = 2 });
        var updates = new ConcurrentQueue<SpeechUpdate>();
        var failures = new ConcurrentQueue<Exception>();
        var channel = new SpeechChannel(new MelrivanApi(server.Address, new MemorySecrets()), () => new SonioxStream(),
            "en", ["Kubernetes"], updates.Enqueue, failures.Enqueue);
        await channel.StartAsync();
        // A two-second ticket forces a handover early. Audio is appended only after one has
        // happened and the server holds a returned ticket, so the speech goes to the replacement
        // connection.
        await SessionTests.Until(() => channel.Handovers > 0 && server.HandedBack.Count > 0);
        foreach (var chunk in Speech(400, 600)) channel.Append(chunk);
        await SessionTests.Until(() => updates.Any(u => u.Finals.Count > 0));
        await channel.StopAsync();

        Assert.True(channel.Handovers > 0);
        Assert.Equal(server.Issued[0], server.HandedBack[0]);
        // The new connection counts from zero; its words land on the channel's clock, after the handover.
        Assert.True(updates.SelectMany(u => u.Finals).Single().StartMs >= 1500);
        Assert.Empty(failures);
    }
}
