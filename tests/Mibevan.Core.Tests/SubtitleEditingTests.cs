/*
 * Checks SubtitleEditingService: split and merge, refused edits, deleting with focus handling,
 * retiming with original span tracking and reset, per-character timing after a text edit, and
 * neighbour bounds. Items come from Samples, so their recording ids match unless a test changes
 * them.
 */
using Mibevan.Core.Models;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public class SubtitleEditingTests
{
    [Fact]
    public void SplitThenMergeKeepsTextAndTiming()
    {
        var item = Samples.Item("今日は晴れです明日は雨です", 0, 1300);

        // With no tokens, 13 characters over 1300 ms gives 100 ms each, so cutting after 7
        // characters puts the boundary at 700.
        var parts = SubtitleEditingService.Split(item, 7);

        Assert.Equal(["今日は晴れです", "明日は雨です"], parts.Select(part => part.Text));
        Assert.Equal([(0L, 700L), (700L, 1300L)], parts.Select(part => (part.StartMilliseconds, part.EndMilliseconds)));
        Assert.Equal(parts[1].Text, parts[1].SubtitleTiming!.Text);

        var merged = SubtitleEditingService.Merge(parts[0], parts[1]);
        Assert.Equal(item.Text, merged.Text);
        Assert.Equal((0L, 1300L), (merged.StartMilliseconds, merged.EndMilliseconds));
        // The merged row keeps a boundary at character 7 and 700 ms, so splitting it again at 7
        // reproduces the same parts.
        Assert.Equal([new SubtitleTimingBoundary(7, 700, 700)], SubtitleEditingService.Map(merged).Boundaries);
        Assert.Equal(["今日は晴れです", "明日は雨です"], SubtitleEditingService.Split(merged, 7).Select(part => part.Text));
    }

    [Fact]
    public void SplitAndMergeRefuseUnsafeRequests()
    {
        var item = Samples.Item("今日は晴れです", 0, 700);
        // A cut at 0, a cut leaving a half empty after trimming, and a cut in a retimed row all
        // throw. The messages are matched by a fragment.
        Assert.Contains("文字境界", Assert.Throws<InvalidOperationException>(() => SubtitleEditingService.Split(item, 0)).Message);
        Assert.Contains("空にならない", Assert.Throws<InvalidOperationException>(() =>
            SubtitleEditingService.Split(Samples.Item("今日 ", 0, 300), 2)).Message);

        var adjusted = SubtitleEditingService.Retimed(item, 100, 700, 1000);
        Assert.Contains("リセット", Assert.Throws<InvalidOperationException>(() => SubtitleEditingService.Split(adjusted, 3)).Message);

        var other = Samples.Item("明日", 800, 1000);
        other.RecordingID = Guid.NewGuid();
        // A different recording or an overlap (600 before the 700 end) blocks merging, and Merge
        // then throws instead of merging anyway.
        Assert.False(SubtitleEditingService.CanMerge(item, other));
        Assert.False(SubtitleEditingService.CanMerge(item, Samples.Item("明日", 600, 1000)));
        Assert.Throws<InvalidOperationException>(() => SubtitleEditingService.Merge(item, other));
    }

    [Fact]
    public void DeleteFocusesTheFollowingRow()
    {
        var rows = new List<TranscriptItem> { Samples.Item("一", 0, 100), Samples.Item("二", 100, 200), Samples.Item("三", 200, 300) };

        // Deleting focuses the next row, or the previous one at the end, or null when no rows
        // remain. An unknown id throws.
        Assert.Equal(rows[2].Id, SubtitleEditingService.Delete(rows[1].Id, rows).NextId);
        Assert.Equal(rows[1].Id, SubtitleEditingService.Delete(rows[2].Id, rows).NextId);
        Assert.Null(SubtitleEditingService.Delete(rows[0].Id, [rows[0]]).NextId);
        Assert.Throws<InvalidOperationException>(() => SubtitleEditingService.Delete(Guid.NewGuid(), rows));
    }

    [Fact]
    public void RetimedRecordsTheOriginalSpanAndResetRestoresIt()
    {
        var item = Samples.Item("今日は晴れです", 1000, 1700);

        // The arguments are the new start and end, the recording length 5000 and optional
        // neighbour limits. The original span 1000–1700 is kept from the first retime through the
        // second, and characters follow the new 950 start.
        var moved = SubtitleEditingService.Retimed(item, 900, 2000, 5000, (800, 2500));
        var again = SubtitleEditingService.Retimed(moved, 950, 2100, 5000);

        Assert.Equal(item.Text, again.Text);
        Assert.True(again.SubtitleTiming!.IsTimeAdjusted);
        Assert.Equal((1000L, 1700L), (again.SubtitleTiming.OriginalStartMilliseconds, again.SubtitleTiming.OriginalEndMilliseconds));
        Assert.Equal(950, SubtitleEditingService.Map(again).Characters[0].StartMilliseconds);

        var reset = SubtitleEditingService.ResetTiming(again);
        Assert.Equal((1000L, 1700L), (reset.StartMilliseconds, reset.EndMilliseconds));
        Assert.False(reset.SubtitleTiming!.IsTimeAdjusted);
        Assert.Null(reset.SubtitleTiming.OriginalStartMilliseconds);
    }

    [Theory]
    [InlineData(-1, 500, "録音の範囲内")]
    [InlineData(700, 1700, "越えて")]
    public void RetimedRejectsSpansOutsideTheRecordingOrNeighbours(long start, long end, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            SubtitleEditingService.Retimed(Samples.Item("晴れ", 1000, 1700), start, end, 5000, (800, 2500)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void EditedTimingKeepsUnchangedCharacterTimes()
    {
        // The stored map comes from the token times; the edit below replaces "晴れ" with "雨".
        var item = Samples.Item("今日は晴れ", 0, 1000, ("今日", 0, 400), ("は", 400, 500), ("晴れ", 800, 1000));
        item.SubtitleTiming = SubtitleEditingService.Stored(SubtitleEditingService.SourceMap(item), 0, 1000);

        var timing = SubtitleEditingService.EditedTiming(item, "今日は雨");

        Assert.Equal("今日は雨", timing.Text);
        // "今日" keeps its token span 0–400, split 200 per character, and "は" keeps 400–500 with
        // SourceToken quality. "雨" takes the replaced span 800–1000 and is marked Estimated.
        Assert.Equal([(0L, 200L), (200L, 400L), (400L, 500L), (800L, 1000L)],
            timing.Offsets.Characters.Select(value => (value.StartMilliseconds, value.EndMilliseconds)));
        Assert.Equal(TranscriptTimingQuality.Estimated, timing.Offsets.Characters[3].Quality);
        Assert.Equal(TranscriptTimingQuality.SourceToken, timing.Offsets.Characters[2].Quality);
    }

    [Fact]
    public void TimingBoundsStopAtTheNeighbours()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var c = Guid.NewGuid();
        var intervals = new[] { (a, 0L, 1000L), (b, 1200L, 2000L), (c, 2500L, 3000L) };

        // The bounds run from the previous row's end to the next row's start, or to the recording
        // end for the last row. An unknown id gives null, and so does a recording range ending
        // before the row's own end of 3000.
        Assert.Equal((1000L, 2500L), SubtitleEditingService.TimingBounds(b, intervals, (0, 4000)));
        Assert.Equal((2000L, 4000L), SubtitleEditingService.TimingBounds(c, intervals, (0, 4000)));
        Assert.Null(SubtitleEditingService.TimingBounds(Guid.NewGuid(), intervals, (0, 4000)));
        Assert.Null(SubtitleEditingService.TimingBounds(c, intervals, (0, 2800)));
    }
}
