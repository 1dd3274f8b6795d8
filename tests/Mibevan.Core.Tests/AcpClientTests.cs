using Mibevan.Core.Models;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

[Collection(nameof(AcpStandIn))]
public sealed class AcpClientTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("mibevan-acp-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task RealtimeResultsFollowTheBurstsAcrossALanguageChange()
    {
        var results = new List<AcpRecognition>();
        var received = new SemaphoreSlim(0);
        await using var client = new AcpRecognitionClient();
        client.ResultReceived += result => { lock (results) results.Add(result); received.Release(); };

        await client.StartAsync(AcpStandIn.AppKey);
        await client.SendAudioAsync(AcpStandIn.Pcm((500, false), (1000, true), (700, false), (800, true), (700, false)));
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        await client.UpdateRecognitionLanguageAsync(RecognitionLanguage.English, "");
        await client.SendAudioAsync(AcpStandIn.Pcm((300, false), (600, true)));
        await client.FinishAsync();

        Assert.Equal(
            [(500L, 1500L, RecognitionLanguage.Japanese), (2200L, 3000L, RecognitionLanguage.Japanese), (4000L, 4600L, RecognitionLanguage.English)],
            results.Select(result => (result.StartMilliseconds, result.EndMilliseconds, result.Language!.Value)));
        Assert.All(results, result => Assert.False(string.IsNullOrEmpty(result.Text)));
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
