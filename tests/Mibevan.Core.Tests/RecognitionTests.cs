/*
 * Checks the recognition post-processing helpers: splitting long Japanese results, picking the
 * speaker label, discarding a run, billable speech time, the media result message and the
 * heartbeat policy. Inputs are small hand-built results and items whose expected numbers can be
 * traced by hand.
 */
using Mibevan.Core.Models;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public class RecognitionTests
{
    /// <summary>
    /// Every result spans 0–6000 ms with utterance "u1", so split times and metadata can be checked
    /// against fixed values.
    /// </summary>
    static AcpRecognition Recognition(string text, params AcpRecognitionToken[] tokens) =>
        new(text, 0, 6000, 0.9, new AcpRecognitionMetadata { UtteranceID = "u1", Tokens = [.. tokens] }, RecognitionLanguage.Japanese);

    [Fact]
    public void SplitCutsLongJapaneseResultsAtTokenSentenceEnds()
    {
        // There are 12 tokens of 5 characters each, every 500 ms and 400 ms long. Token 7 ends
        // with "。".
        var tokens = Enumerable.Range(0, 12).Select(index => new AcpRecognitionToken
        {
            Written = index == 7 ? "かきくけ。" : "あいうえお",
            StartMilliseconds = index * 500,
            EndMilliseconds = index * 500 + 400
        }).ToArray();

        var parts = RecognitionResultSegmenter.Split(Recognition(string.Concat(tokens.Select(token => token.Written)), tokens), RecognitionLanguage.Japanese);

        // The cut falls after token 7. The first part has 40 characters over 0–3900 (token 7 ends
        // at 3500 + 400). The second has 20 characters from token 8's start of 4000 to token 11's
        // end of 5900. It keeps the utterance id and records its own detected start.
        Assert.Equal([(40, 0L, 3900L, 8), (20, 4000L, 5900L, 4)],
            parts.Select(part => (part.Text.Length, part.StartMilliseconds, part.EndMilliseconds, part.Acp.Tokens.Count)));
        Assert.EndsWith("。", parts[0].Text);
        Assert.Equal(("u1", 4000L, RecognitionLanguage.Japanese), (parts[1].Acp.UtteranceID, parts[1].Acp.DetectedStartMilliseconds, parts[1].Language));
    }

    [Fact]
    public void SplitEstimatesTimesWithoutTokensAndLeavesOtherLanguagesWhole()
    {
        // This is 60 characters with "、" at index 29. The cut after it gives two 30-character
        // halves. Without tokens, times are shared out by length: 30/60 of 6000 gives 3000.
        var text = new string('あ', 29) + "、" + new string('い', 30);

        var parts = RecognitionResultSegmenter.Split(Recognition(text), RecognitionLanguage.Japanese);

        Assert.Equal([(30, 0L, 3000L), (30, 3000L, 6000L)], parts.Select(part => (part.Text.Length, part.StartMilliseconds, part.EndMilliseconds)));
        var english = Recognition(text);
        // English and short Japanese results come back as the same instance, not as a copy.
        Assert.Same(english, Assert.Single(RecognitionResultSegmenter.Split(english, RecognitionLanguage.English)));
        var shortText = Recognition("こんにちは");
        Assert.Same(shortText, Assert.Single(RecognitionResultSegmenter.Split(shortText, RecognitionLanguage.Japanese)));
    }

    [Fact]
    public void MediaSpeakerLabelTakesTheMostFrequentLabel()
    {
        // A tie goes to the label that comes first. When the winner is empty, or the list is
        // empty, the fallback is returned.
        Assert.Equal("B", RecognitionResultSegmenter.MediaSpeakerLabel(["A", "B", "B"], "話者"));
        Assert.Equal("A", RecognitionResultSegmenter.MediaSpeakerLabel(["A", "B"], "話者"));
        Assert.Equal("話者", RecognitionResultSegmenter.MediaSpeakerLabel(["", "B", "C"], "話者"));
        Assert.Equal("話者", RecognitionResultSegmenter.MediaSpeakerLabel([], "話者"));
    }

    [Fact]
    public void DiscardRunRemovesItsTranscriptsAndTheirTranslations()
    {
        var kept = Samples.Item("残る", 0, 100);
        var dropped = Samples.Item("消える", 100, 200);
        dropped.RecognitionRunID = Guid.NewGuid();
        var session = Samples.Session(kept, dropped);
        session.Translations = [new() { TranscriptID = kept.Id }, new() { TranscriptID = dropped.Id }];
        session.RealtimeTranslations = [new() { SourceTranscriptID = dropped.Id }];

        // Both kinds of translation are removed only when they point at a transcript of the
        // discarded run.
        RecognitionResultCleanup.DiscardRun(session, dropped.RecognitionRunID.Value);

        Assert.Equal([kept], session.Transcripts);
        Assert.Equal(kept.Id, Assert.Single(session.Translations).TranscriptID);
        Assert.Empty(session.RealtimeTranslations);
    }

    [Fact]
    public void BillableSpeechMergesOverlapsPerInput()
    {
        var other = Guid.NewGuid();
        TranscriptItem Span(long start, long end, Guid? input = null, Guid? run = null)
        {
            var item = Samples.Item("発話", start, end);
            item.InputID = input ?? item.InputID;
            item.RecognitionRunID = run ?? item.RecognitionRunID;
            return item;
        }
        // On the shared input and run, 0–1000 and 500–1500 merge into 1500 ms and 2000–2500 adds
        // 500. The other input adds its own 1000, for 3000 in total. The other run is ignored and
        // the negative span adds nothing.
        var items = new[] { Span(0, 1000), Span(500, 1500), Span(2000, 2500), Span(0, 1000, other), Span(0, 9000, run: other), Span(-50, -10) };

        Assert.Equal(3000, BillableSpeechCalculator.Milliseconds(items, Samples.Run));
        // The media-file figure is capped by the given length: 2000 instead of 3000, and 0 for a
        // negative length.
        Assert.Equal(2000, BillableSpeechCalculator.MediaFileMilliseconds(items, Samples.Run, 2000));
        Assert.Equal(0, BillableSpeechCalculator.MediaFileMilliseconds(items, Samples.Run, -5));
    }

    [Fact]
    public void MediaResultMessageNamesTheTargetOnlyWhenTrimmed()
    {
        // 3_723_004 ms formats as 01:02:03.004. The target-length line appears only when the
        // second argument differs from the first.
        Assert.Equal("ファイル認識が完了しました。\n動画・音声の長さ: 01:02:03.004\n実際に認識で使用した時間（発話時間）: 00:01:01.000",
            MediaRecognitionResultMessage.Make(3_723_004, 3_723_004, 61_000));
        Assert.Contains("\n認識対象の長さ: 00:00:30.000\n", MediaRecognitionResultMessage.Make(60_000, 30_000, -1));
    }

    [Fact]
    public void HeartbeatTurnsFrequentNearALowBalance()
    {
        // No balance never turns frequent. A 120000 balance turns frequent once 70000 is counted
        // against it. A 60000 balance is frequent even with -1.
        Assert.False(LiveCreditHeartbeatPolicy.RequiresFrequentHeartbeat(null, 0));
        Assert.False(LiveCreditHeartbeatPolicy.RequiresFrequentHeartbeat(new CreditBalance(120_000), 0));
        Assert.True(LiveCreditHeartbeatPolicy.RequiresFrequentHeartbeat(new CreditBalance(120_000), 70_000));
        Assert.True(LiveCreditHeartbeatPolicy.RequiresFrequentHeartbeat(new CreditBalance(60_000), -1));
    }
}
