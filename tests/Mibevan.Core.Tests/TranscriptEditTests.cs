/*
 * Tests how edited transcript text is mapped back onto token timing, where playback restarts after
 * an edit, and how per-session undo and redo history behaves. TranscriptEditAligner.Save and Align
 * match an edited string against the original tokens. TranscriptEditReplayPolicy picks a playback
 * start for an edit offset. TranscriptSessionHistory stores before and after item lists for each
 * session. Each test builds fresh items from Samples.
 */
using Mibevan.Core.Models;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public class TranscriptEditTests
{
    /// <summary>
    /// Four timed tokens with a gap between 11000 and 12000, so a span that replaces 晴れ can be told
    /// apart from one that follows は.
    /// </summary>
    static TranscriptItem Timed() => Samples.Item("今日は晴れです", 10000, 14000,
        ("今日", 10000, 10800), ("は", 10800, 11000), ("晴れ", 12000, 12800), ("です", 12800, 14000));

    [Fact]
    public void SaveKeepsTokenTimingForUnchangedTextAndEstimatesTheReplacement()
    {
        var item = Timed();

        // Only 晴れ differs, so the neighbours keep exact token times, 雨 takes 晴れ's 12000–12800, and
        // the whole edit drops to Estimated.
        var edit = TranscriptEditAligner.Save(item, "今日は雨です")!;

        Assert.Equal("今日は雨です", edit.Text);
        Assert.Equal(TranscriptTimingQuality.Estimated, edit.TimingQuality);
        Assert.Equal(
            [("今日は", TranscriptEditSpanKind.Original, TranscriptTimingQuality.SourceToken, 10000L, 11000L),
             ("雨", TranscriptEditSpanKind.Replacement, TranscriptTimingQuality.Estimated, 12000L, 12800L),
             ("です", TranscriptEditSpanKind.Original, TranscriptTimingQuality.SourceToken, 12800L, 14000L)],
            edit.Spans.Select(span => (span.Text, span.Kind, span.TimingQuality, span.StartMilliseconds, span.EndMilliseconds)));
        // The token indices read as start inclusive and end exclusive: (2, 3) covers only the
        // third token, 晴れ.
        Assert.Equal((2, 3), (edit.Spans[1].SourceTokenStartIndex, edit.Spans[1].SourceTokenEndIndex));

        item.Edit = edit;
        // Saving text equal to the current edit returns the existing instance.
        Assert.Same(edit, TranscriptEditAligner.Save(item, "今日は雨です"));
        item.Edit = TranscriptEditAligner.Save(item, "今日は曇りです")!;
        var third = TranscriptEditAligner.Save(item, "明日は雨です")!;
        // Each earlier saved edit becomes a revision, oldest first, and keeps its own spans.
        Assert.Equal(["今日は雨です", "今日は曇りです"], third.Revisions.Select(revision => revision.Text));
        Assert.Equal(edit.Spans.Select(span => span.Text), third.Revisions[0].Spans.Select(span => span.Text));
        // Saving the untouched original text yields no edit.
        Assert.Null(TranscriptEditAligner.Save(Timed(), "今日は晴れです"));
    }

    [Fact]
    public void AlignMarksInsertionsAndFallsBackToTheDocumentRange()
    {
        var (spans, _) = TranscriptEditAligner.Align(Timed(), "今日はとても晴れです");
        var insertion = spans[1];
        // An inserted run has no source token, so it gets a zero-length range at the end of the
        // preceding token (は ends at 11000).
        Assert.Equal(("とても", TranscriptEditSpanKind.Insertion, 11000L, 11000L),
            (insertion.Text, insertion.Kind, insertion.StartMilliseconds, insertion.EndMilliseconds));

        // When nothing lines up with any token, one span covers the item's whole range.
        var (whole, quality) = TranscriptEditAligner.Align(Timed(), "ABC");
        Assert.Equal(TranscriptTimingQuality.DocumentRange, quality);
        Assert.Equal(("ABC", 10000L, 14000L), (whole[0].Text, whole[0].StartMilliseconds, whole[0].EndMilliseconds));
    }

    [Fact]
    public void ReplayStartsOneSecondBeforeTheEditedCharacter()
    {
        var item = Timed();

        // Offset 3 is the 晴 of 晴れ, which starts at 12000, and one second earlier gives 11000.
        Assert.Equal(11000, TranscriptEditReplayPolicy.StartMilliseconds(item, item.Text, 3));
        Assert.Equal(13000, TranscriptEditReplayPolicy.StartMilliseconds(item, item.Text, item.Text.Length));
        // The expected 10000 rather than 9000 shows the start never goes before the item.
        Assert.Equal(10000, TranscriptEditReplayPolicy.StartMilliseconds(item, item.Text, 0));
        Assert.Null(TranscriptEditReplayPolicy.StartMilliseconds(item, item.Text, 99));
        // An offset past the text, or an item without token timing, has no replay point.
        Assert.Null(TranscriptEditReplayPolicy.StartMilliseconds(Samples.Item("今日", 0, 1000), "今日", 1));
        Assert.Equal(3, TranscriptEditReplayPolicy.ChangedOffset("今日は晴れ", "今日は雨"));
    }

    [Fact]
    public void HistoryUndoesAndRedoesAChange()
    {
        var history = new TranscriptSessionHistory();
        var session = Guid.NewGuid();
        var before = TranscriptSessionHistory.Snapshot([Samples.Item("今日は晴れです明日は雨です", 0, 1300)]);
        var after = SubtitleEditingService.Split(before[0], 7);
        history.Record(session, before, after);

        // Undo returns the before items and the id to focus, here the original unsplit item.
        var undone = history.Restore(session, after)!.Value;
        Assert.Equal(["今日は晴れです明日は雨です"], undone.Items.Select(item => item.Text));
        Assert.Equal(before[0].Id, undone.FocusID);

        var redone = history.Restore(session, undone.Items, redo: true)!.Value;
        Assert.Equal(after.Select(item => item.Id), redone.Items.Select(item => item.Id));
        Assert.Equal(after[1].SubtitleTiming!.Offsets.Characters, redone.Items[1].SubtitleTiming!.Offsets.Characters);
        // After the only step is redone, nothing is left to redo.
        Assert.Null(history.Restore(session, redone.Items, redo: true));
    }

    [Fact]
    public void HistoryIsDroppedWhenTheItemsChangedElsewhere()
    {
        var history = new TranscriptSessionHistory();
        var session = Guid.NewGuid();
        var before = new List<TranscriptItem> { Samples.Item("一", 0, 100) };
        var after = TranscriptSessionHistory.Snapshot(before);
        after[0].Text = "二";
        history.Record(session, before, after);

        var elsewhere = TranscriptSessionHistory.Snapshot(after);
        elsewhere[0].Text = "三";

        // A list that differs from the recorded after state cannot be undone, and afterwards even
        // the recorded list returns null.
        Assert.Null(history.Restore(session, elsewhere));
        Assert.Null(history.Restore(session, after));
    }
}
