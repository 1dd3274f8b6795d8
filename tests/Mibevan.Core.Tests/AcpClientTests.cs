using System.Net;
using System.Net.WebSockets;
using System.Text;
using Mibevan.Core.Models;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

[Collection(nameof(AcpStandIn))]
public sealed class AcpClientTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own temporary folder, so the WAV files written by the file
    /// tests never collide; Dispose deletes it recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("mibevan-acp-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The bursts lie at 500–1500 and 2200–3000 ms in the first send, which lasts 3700 ms. The
    /// second send adds 300 ms of silence, so its tone spans 4000–4600. This shows that time keeps
    /// counting across sends and across the language switch.
    /// </summary>
    [Fact]
    public async Task RealtimeResultsFollowTheBurstsAcrossALanguageChange()
    {
        var results = new List<AcpRecognition>();
        var received = new SemaphoreSlim(0);
        await using var client = new AcpRecognitionClient();
        // The handler can run off the test thread, so the list is locked and each result releases
        // the semaphore once.
        client.ResultReceived += result => { lock (results) results.Add(result); received.Release(); };

        await client.StartAsync(AcpStandIn.AppKey);
        await client.SendAudioAsync(AcpStandIn.Pcm((500, false), (1000, true), (700, false), (800, true), (700, false)));
        // The test waits for both Japanese results before switching language, so neither one is
        // tagged English.
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        await client.UpdateRecognitionLanguageAsync(RecognitionLanguage.English, "");
        await client.SendAudioAsync(AcpStandIn.Pcm((300, false), (600, true)));
        await client.FinishAsync();

        Assert.Equal(
            [(500L, 1500L, RecognitionLanguage.Japanese), (2200L, 3000L, RecognitionLanguage.Japanese), (4000L, 4600L, RecognitionLanguage.English)],
            results.Select(result => (result.StartMilliseconds, result.EndMilliseconds, result.Language!.Value)));
        Assert.All(results, result => Assert.False(string.IsNullOrEmpty(result.Text)));
        // The token times of the English result must match its own span, not times restarted at
        // the language change.
        Assert.Equal((4000L, 4600L), (results[2].Acp.Tokens[0].StartMilliseconds, results[2].Acp.Tokens[^1].EndMilliseconds));
    }

    [Fact]
    public async Task RealtimeStartWithARefusedKeyFails()
    {
        await using var client = new AcpRecognitionClient();
        string? failure = null;
        client.ConnectionFailed += message => failure = message;

        await Assert.ThrowsAnyAsync<Exception>(() => client.StartAsync("refused-key"));

        Assert.Equal("unauthorized app key", failure);
        Assert.True(client.HasFailed);
    }

    [Fact]
    public async Task RealtimeFinalResultErrorReleasesTheUtteranceForAVocabularyReload()
    {
        var port = AcpStandIn.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var starts = new List<string>();
        async Task Serve()
        {
            // The server accepts only the first connection, so the expected two start commands
            // both arrive over this one socket.
            using var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[64 * 1024];
            var answered = false;
            Task Send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
            while (await socket.ReceiveAsync(buffer, default) is { MessageType: not WebSocketMessageType.Close } received)
            {
                var command = Encoding.UTF8.GetString(buffer, 0, received.Count);
                // The first audio frame gets a start, an interim result and a final result
                // carrying an error code. Later frames are ignored, so only one error is raised.
                if (received.MessageType == WebSocketMessageType.Binary && !answered)
                {
                    answered = true;
                    await Send("S 0");
                    await Send("U {\"text\":\"こん\"}");
                    await Send("A {\"text\":\"\",\"code\":\"!\",\"message\":\"recognition failed\"}");
                }
                else if (command.StartsWith("s "))
                {
                    starts.Add(command);
                    await Send("s");
                }
                else if (command == "e") await Send("e");
            }
        }
        // The server loop runs in the background and ends when the client closes the socket.
        _ = Serve();
        var previous = Environment.GetEnvironmentVariable("MIBEVAN_ACP_ENDPOINT");
        await using var client = new AcpRecognitionClient();
        var errors = new List<string>();
        var interim = new List<string>();
        var failed = new SemaphoreSlim(0);
        client.ErrorOccurred += message => { errors.Add(message); failed.Release(); };
        client.InterimUpdated += interim.Add;

        Environment.SetEnvironmentVariable("MIBEVAN_ACP_ENDPOINT", $"ws://127.0.0.1:{port}/v1/nolog/");
        try { await client.StartAsync(AcpStandIn.AppKey); }
        finally { Environment.SetEnvironmentVariable("MIBEVAN_ACP_ENDPOINT", previous); }
        await client.SendAudioAsync(AcpStandIn.Pcm((100, true)));
        Assert.True(await failed.WaitAsync(TimeSpan.FromSeconds(10)));
        await client.UpdateVocabularyAsync("音声").WaitAsync(TimeSpan.FromSeconds(10));
        await client.FinishAsync();

        Assert.Equal(["recognition failed"], errors);
        // The empty interim after "こん" shows that the failed utterance's partial text is cleared.
        Assert.Equal(["こん", ""], interim);
        Assert.Equal(2, starts.Count);
        Assert.Contains("profileWords=\"音声\"", starts[1]);
        Assert.False(client.HasFailed);
    }

    /// <summary>
    /// The audio has tones at 400–1000 and 1800–2300 ms and lasts 2600 ms. The first key request is
    /// made without refresh and returns an expired key. After the refusal, one refreshed request
    /// gets the app key. The 60_000 passed to WaitForResultAsync shows up added to every result and
    /// token time.
    /// </summary>
    [Fact]
    public async Task FileRecognitionRetriesARefusedKeyAndShiftsResults()
    {
        var path = AcpStandIn.Wave(folder, AcpStandIn.Pcm((400, false), (600, true), (800, false), (500, true), (300, false)));
        var refreshes = new List<bool>();
        Task<string> Key(bool refresh)
        {
            refreshes.Add(refresh);
            return Task.FromResult(refresh ? AcpStandIn.AppKey : "expired-key");
        }
        using var client = new AcpAsyncRecognitionClient();

        var job = await client.SubmitAsync(path, Key, null, RecognitionLanguage.Japanese, "content-1");
        var results = await client.WaitForResultAsync(job, _ => Task.FromResult(AcpStandIn.AppKey), 60_000, 2600);

        Assert.Equal([false, true], refreshes);
        Assert.Equal([(60_400L, 61_000L), (61_800L, 62_300L)], results.Select(result => (result.StartMilliseconds, result.EndMilliseconds)));
        Assert.Equal(61_800, results[1].Acp.Tokens[0].StartMilliseconds);
    }

    /// <summary>
    /// A file with only 1500 ms of silence yields no speech, so waiting for the result is expected
    /// to throw with the failure message.
    /// </summary>
    [Fact]
    public async Task FileRecognitionOfSilenceFails()
    {
        var path = AcpStandIn.Wave(folder, AcpStandIn.Pcm((1500, false)));
        using var client = new AcpAsyncRecognitionClient();

        var job = await client.SubmitAsync(path, AcpStandIn.AppKey, null, RecognitionLanguage.English, "content-2");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.WaitForResultAsync(job, _ => Task.FromResult(AcpStandIn.AppKey), 0, 1500));
        Assert.StartsWith("ファイル認識に失敗しました", error.Message);
    }
}
