/*
 * Sums billable speech time for one recognition run by merging overlapping transcript intervals,
 * so that overlapping speech is counted once. MediaFileMilliseconds then caps that sum at a
 * reserved amount.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

public static class BillableSpeechCalculator
{
    public static long Milliseconds(IEnumerable<TranscriptItem> transcripts, Guid recognitionRunId)
    {
        ArgumentNullException.ThrowIfNull(transcripts);
        var total = 0L;
        // Intervals are merged only within the same InputID, so overlaps between different inputs
        // are each counted.
        foreach (var inputGroup in transcripts.Where(item => item.RecognitionRunID == recognitionRunId).GroupBy(item => item.InputID))
        {
            var intervals = inputGroup
                .Select(item => (Start: Math.Max(0, item.StartMilliseconds), End: Math.Max(0, item.EndMilliseconds)))
                .Where(interval => interval.End > interval.Start)
                .OrderBy(interval => interval.Start)
                .ThenBy(interval => interval.End)
                .ToArray();
            if (intervals.Length == 0) continue;
            var start = intervals[0].Start;
            var end = intervals[0].End;
            foreach (var interval in intervals.AsSpan(1))
            {
                // Touching or overlapping intervals extend the current run: 0–100 and 100–250
                // merge to 0–250, which counts as 250.
                if (interval.Start <= end)
                {
                    end = Math.Max(end, interval.End);
                    continue;
                }
                total = SaturatingAdd(total, end - start);
                start = interval.Start;
                end = interval.End;
            }
            total = SaturatingAdd(total, end - start);
        }
        return total;
    }

    /// <summary>
    /// A negative reservation becomes 0, so the result is never negative.
    /// </summary>
    public static long MediaFileMilliseconds(IEnumerable<TranscriptItem> transcripts, Guid recognitionRunId, long reservedMilliseconds) =>
        Math.Min(Math.Max(0, reservedMilliseconds), Milliseconds(transcripts, recognitionRunId));

    /// <summary>
    /// Caps at long.MaxValue instead of wrapping; right is never negative here because each merged
    /// end is greater than its start.
    /// </summary>
    private static long SaturatingAdd(long left, long right) => left > long.MaxValue - right ? long.MaxValue : left + right;
}
