/*
 * Checks local state services: reading the owner id from a token, the credit completion journal,
 * capture health recovery, clamping of sample gain and the snapshot publisher. Time-based classes
 * are driven with explicit millisecond values, so the tests trace exact thresholds without
 * waiting.
 */
using System.Text;
using System.Text.Json;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public sealed class StateTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("mibevan-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a three-part dot-separated token whose middle part is unpadded base64url JSON, which
    /// is all OwnerId reads.
    /// </summary>
    static string Token(string payload) =>
        "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    [Fact]
    public void OwnerIdComesFromTheTokenSubject()
    {
        Assert.Equal("user-ü", CreditCompletionJournal.OwnerId(Token("""{"sub":"user-ü"}""")));
        Assert.Throws<InvalidDataException>(() => CreditCompletionJournal.OwnerId("not-a-token"));
        Assert.Throws<InvalidDataException>(() => CreditCompletionJournal.OwnerId(Token("""{"sub":" "}""")));
    }

    [Fact]
    public void JournalKeepsOneCompletionPerReservationUntilAcknowledged()
    {
        var path = Path.Combine(folder, "nested", "journal.json");
        var journal = new CreditCompletionJournal(path);

        // The journal file lives under a directory that does not exist yet.
        var entry = journal.Enqueue("https://a", "owner", "r1", 1500, false);
        // A second journal on the same path returns the same entry, so enqueueing is idempotent
        // across instances. Changing the amount for that reservation throws, and a negative amount
        // is rejected while 0 is accepted.
        Assert.Equal(entry, new CreditCompletionJournal(path).Enqueue("https://a", "owner", "r1", 1500, false));
        Assert.Throws<InvalidDataException>(() => journal.Enqueue("https://a", "owner", "r1", 1600, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => journal.Enqueue("https://a", "owner", "r2", -1, false));
        var second = journal.Enqueue("https://a", "owner", "r2", 0, true);
        journal.Enqueue("https://a", "other", "r1", 10, false);
        journal.Enqueue("https://b", "owner", "r1", 10, false);

        Assert.Equal([entry, second], journal.Pending("https://a", "owner"));
        journal.Acknowledge(entry.Id);
        Assert.Equal([second], journal.Pending("https://a", "owner"));
        journal.RemoveAccount("https://a", "owner");
        Assert.Empty(journal.Pending("https://a", "owner"));
        Assert.Single(journal.Pending("https://a", "other"));
        Assert.Single(journal.Pending("https://b", "owner"));
    }

    [Fact]
    public void CaptureRecoversOnceThenStops()
    {
        var state = new CaptureHealthState(0);

        // Starting at 0, nothing happens at 3999 ms and recovery is asked for at 4000. After
        // recovering at 4100, the only audio is synthetic, so reaching 8100 (4000 ms later) calls
        // for Stop instead of a second recovery.
        Assert.Equal(CaptureHealthAction.None, state.Check(3999, true));
        Assert.Equal(CaptureHealthAction.Recover, state.Check(4000, true));
        state.Recovered(4100);
        state.AudioReceived(6000, synthetic: true);
        Assert.Equal(CaptureHealthAction.Stop, state.Check(8100, true));
    }

    [Fact]
    public void CaptureMayRecoverAgainAfterStableAudio()
    {
        var state = new CaptureHealthState(0);
        // With false, silence at 5000 does not trigger recovery; an explicit capture failure does.
        Assert.Equal(CaptureHealthAction.None, state.Check(5000, false));
        state.CaptureFailed();
        Assert.Equal(CaptureHealthAction.Recover, state.Check(5000, false));
        state.Recovered(5000);

        // Eleven real audio frames, one per second from 6000 to 16000, make the capture count as
        // stable again, so a later failure may recover once more.
        for (var now = 6000L; now <= 16000; now += 1000) state.AudioReceived(now, synthetic: false);
        state.CaptureFailed();
        Assert.Equal(CaptureHealthAction.Recover, state.Check(20000, false));
    }

    [Fact]
    public void SampleGainClampsToShortRange()
    {
        // Gain multiplies the sample before scaling by 32768: 0.25 × 2 = 0.5 gives 16384. Results
        // beyond the short range are clamped. A NaN gain is treated as 1, and a NaN sample becomes
        // 0.
        Assert.Equal(16384, AudioSampleGain.Apply(0.25f, 2));
        Assert.Equal(short.MaxValue, AudioSampleGain.Apply(0.5f, 8));
        Assert.Equal(short.MinValue, AudioSampleGain.Apply(-1f, 1));
        Assert.Equal(8192, AudioSampleGain.Apply(0.25f, double.NaN));
        Assert.Equal(0, AudioSampleGain.Apply(float.NaN, 1));
    }

    [Fact]
    public async Task SnapshotIsPublishedAndRemovedWhenDisabled()
    {
        var path = Path.Combine(folder, "snapshot.json");
        var publisher = new McpSnapshotPublisher(path, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        // Only the last published snapshot is written once flushed; Disable followed by a flush
        // deletes the file.
        publisher.Publish(new { Title = "one" });
        publisher.Publish(new { Title = "two" });
        await publisher.FlushAsync();
        Assert.Equal("""{"title":"two"}""", File.ReadAllText(path));

        publisher.Disable();
        await publisher.FlushAsync();
        Assert.Empty(Directory.GetFiles(folder));
    }
}
