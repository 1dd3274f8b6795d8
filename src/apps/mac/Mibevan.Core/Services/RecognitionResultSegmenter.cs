/*
 * Splits long Japanese recognition results into shorter child results near a 40-grapheme target,
 * preferring to cut after sentence or phrase punctuation. Split tries token-based splitting first:
 * each token's display text sets grapheme offsets, and token timestamps set the child times, with
 * times proportional to grapheme position as a fallback. Only when there are no tokens is the
 * plain text cut grapheme by grapheme, using purely proportional timing. Both paths choose cut
 * points with ChooseSplitIndexes and build children with MakeRecognition, which copies the
 * parent's metadata. MediaSpeakerLabel separately picks the most frequent non-blank label.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

public static class RecognitionResultSegmenter
{
    /// <summary>
    /// All lengths are counted in graphemes, not chars. Each cut lies at most Maximum graphemes
    /// past the previous one, and cutting continues only while more than Target plus
    /// MinimumPreferred (52) graphemes remain.
    /// </summary>
    public const int TargetGraphemeCount = 40;
    public const int MaximumGraphemeCount = 60;
    public const int MinimumPreferredGraphemeCount = 12;

    /// <summary>
    /// Returns the most frequent non-blank label, compared ordinally. On a tie, the group that
    /// appeared first wins, unless the very first label is blank, in which case fallback is
    /// returned. For example, A,B,A,B gives A, while blank,B,A gives fallback. Empty or all-blank
    /// input also returns fallback.
    /// </summary>
    public static string MediaSpeakerLabel(IEnumerable<string> labels, string fallback)
    {
        var values = labels.ToArray();
        var counts = values
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .GroupBy(label => label, StringComparer.Ordinal)
            .Select(group => (Label: group.Key, Count: group.Count()))
            .ToArray();
        if (counts.Length == 0) return fallback;
        var maximum = counts.Max(item => item.Count);
        var candidates = counts.Where(item => item.Count == maximum).ToArray();
        if (candidates.Length == 1) return candidates[0].Label;
        return string.IsNullOrWhiteSpace(values[0]) ? fallback : candidates[0].Label;
    }

    public static IReadOnlyList<AcpRecognition> Split(AcpRecognition recognition, RecognitionLanguage language)
    {
        // Non-Japanese results and empty text are returned unchanged.
        if (language != RecognitionLanguage.Japanese || string.IsNullOrEmpty(recognition.Text)) return [recognition];
        var tokenSplit = SplitUsingTokens(recognition);
        // When tokens exist, the token result stands even if it is unsplit, so estimated timing is
        // used only for results that have no tokens.
        if (tokenSplit.Count > 1 || recognition.Acp.Tokens.Count > 0) return tokenSplit;
        return SplitWithEstimatedTiming(recognition);
    }

    private static IReadOnlyList<AcpRecognition> SplitUsingTokens(AcpRecognition recognition)
    {
        var tokens = recognition.Acp.Tokens;
        if (tokens.Count <= 1) return [recognition];
        var entries = new List<TokenEntry>(tokens.Count);
        int offset = 0;
        for (var index = 0; index < tokens.Count; index++)
        {
            var written = NormalizeDisplayText(tokens[index].Written);
            var length = Graphemes(written).Count;
            // Offsets are cumulative grapheme positions: tokens of 3 and 5 graphemes span [0,3)
            // and [3,8).
            entries.Add(new TokenEntry(index, written, offset, offset + length));
            offset += length;
        }
        if (offset <= TargetGraphemeCount) return [recognition];
        // A cut after token i sits at token index i+1 and at that token's end offset, and its
        // priority comes from that token's last character.
        var candidates = entries.Select(item => new Candidate(item.Index + 1, item.EndOffset, Punctuation(item.Text))).ToArray();
        var splitIndexes = ChooseSplitIndexes(offset, candidates);
        if (splitIndexes.Count == 0) return [recognition];
        var results = new List<AcpRecognition>();
        int start = 0;
        // Appending tokens.Count closes the final piece. Zero-length ranges are skipped below.
        foreach (var end in splitIndexes.Append(tokens.Count))
        {
            if (end <= start) continue;
            var childTokens = tokens.GetRange(start, end - start);
            var text = string.Concat(entries.GetRange(start, end - start).Select(item => item.Text));
            // These proportional times are used only when no token in or around the piece carries
            // a timestamp.
            var fallbackStart = ProportionalTime(entries[start].StartOffset, offset, recognition);
            var fallbackEnd = ProportionalTime(entries[end - 1].EndOffset, offset, recognition);
            var startTime = ResolveStart(start, end, tokens, fallbackStart, recognition);
            var endTime = ResolveEnd(start, end, tokens, fallbackEnd, recognition);
            // Math.Max keeps the end from falling before the start when the resolved token times
            // cross.
            results.Add(MakeRecognition(recognition, text, startTime, Math.Max(startTime, endTime), childTokens));
            start = end;
        }
        return results.Count > 0 ? results : [recognition];
    }

    private static IReadOnlyList<AcpRecognition> SplitWithEstimatedTiming(AcpRecognition recognition)
    {
        var graphemes = Graphemes(recognition.Text);
        if (graphemes.Count <= TargetGraphemeCount) return [recognition];
        // Every grapheme is a candidate, so the item index and the offset are the same number.
        var candidates = graphemes.Select((text, index) => new Candidate(index + 1, index + 1, Punctuation(text))).ToArray();
        var splitIndexes = ChooseSplitIndexes(graphemes.Count, candidates);
        if (splitIndexes.Count == 0) return [recognition];
        var results = new List<AcpRecognition>();
        var start = 0;
        foreach (var end in splitIndexes.Append(graphemes.Count))
        {
            // For example, 100 graphemes over 0–10000 ms give the piece from 40 to 80 the times
            // 4000–8000.
            var startTime = ProportionalTime(start, graphemes.Count, recognition);
            var endTime = ProportionalTime(end, graphemes.Count, recognition);
            results.Add(MakeRecognition(recognition, string.Concat(graphemes.GetRange(start, end - start)), startTime, Math.Max(startTime, endTime), []));
            start = end;
        }
        return results;
    }

    /// <summary>
    /// Greedy walk. Each step looks for candidates between 12 and 60 graphemes past the last cut
    /// that leave at least 12 graphemes after them. It picks the first sentence mark at or beyond
    /// the target, then the first phrase mark beyond it, then the last sentence or phrase mark
    /// before it, and otherwise the candidate nearest the target, with ties going to the earlier
    /// one. With a total of 100, the first window is 12–60, and a 。 at 45 is chosen over a 、 at 41.
    /// If nothing is eligible, the walk stops early.
    /// </summary>
    private static List<int> ChooseSplitIndexes(int total, IReadOnlyList<Candidate> candidates)
    {
        var result = new List<int>();
        var currentOffset = 0;
        var currentIndex = 0;
        while (total - currentOffset > TargetGraphemeCount + MinimumPreferredGraphemeCount)
        {
            var target = currentOffset + TargetGraphemeCount;
            var maximum = Math.Min(total, currentOffset + MaximumGraphemeCount);
            var minimum = Math.Min(target, currentOffset + MinimumPreferredGraphemeCount);
            // Requiring a later item index keeps the cuts strictly increasing, even when
            // zero-length tokens share an offset.
            var eligible = candidates.Where(item =>
                item.ItemIndex > currentIndex && item.Offset >= minimum && item.Offset <= maximum
                && item.Offset < total && total - item.Offset >= MinimumPreferredGraphemeCount).ToArray();
            if (eligible.Length == 0) break;
            var beyond = eligible.Where(item => item.Offset >= target).ToArray();
            var before = eligible.Where(item => item.Offset < target).ToArray();
            var selected =
                beyond.FirstOrDefault(item => item.Priority == PunctuationPriority.Sentence)
                ?? beyond.FirstOrDefault(item => item.Priority == PunctuationPriority.Phrase)
                ?? before.LastOrDefault(item => item.Priority == PunctuationPriority.Sentence)
                ?? before.LastOrDefault(item => item.Priority == PunctuationPriority.Phrase)
                ?? eligible.OrderBy(item => Math.Abs(item.Offset - target)).ThenBy(item => item.Offset).First();
            result.Add(selected.ItemIndex);
            currentOffset = selected.Offset;
            currentIndex = selected.ItemIndex;
        }
        return result;
    }

    private static long ResolveStart(int start, int end, IReadOnlyList<AcpRecognitionToken> tokens, long fallback, AcpRecognition recognition)
    {
        // Takes the first start timestamp inside the piece, otherwise the end timestamp of the
        // nearest earlier token, otherwise the proportional fallback, clamped to the parent's
        // range.
        for (var index = start; index < end; index++) if (tokens[index].StartMilliseconds is { } value) return Clamp(value, recognition);
        for (var index = start - 1; index >= 0; index--) if (tokens[index].EndMilliseconds is { } value) return Clamp(value, recognition);
        return Clamp(fallback, recognition);
    }

    private static long ResolveEnd(int start, int end, IReadOnlyList<AcpRecognitionToken> tokens, long fallback, AcpRecognition recognition)
    {
        // Mirrors ResolveStart: takes the last end timestamp inside the piece, otherwise the start
        // timestamp of the nearest later token, otherwise the fallback.
        for (var index = end - 1; index >= start; index--) if (tokens[index].EndMilliseconds is { } value) return Clamp(value, recognition);
        for (var index = end; index < tokens.Count; index++) if (tokens[index].StartMilliseconds is { } value) return Clamp(value, recognition);
        return Clamp(fallback, recognition);
    }

    /// <summary>
    /// A negative parent duration is treated as zero, and a zero total returns the parent's start.
    /// </summary>
    private static long ProportionalTime(int offset, int total, AcpRecognition recognition) =>
        total <= 0 ? recognition.StartMilliseconds : recognition.StartMilliseconds + (long)Math.Round(Math.Max(0L, recognition.EndMilliseconds - recognition.StartMilliseconds) * ((double)offset / total));
    /// <summary>
    /// Bounds the value to the parent's start and end. If the end precedes the start, the end wins.
    /// </summary>
    private static long Clamp(long value, AcpRecognition recognition) => Math.Min(Math.Max(value, recognition.StartMilliseconds), recognition.EndMilliseconds);
    /// <summary>
    /// The child keeps the parent's confidence, language and response metadata, but its detected
    /// times and tokens are replaced with the child's own.
    /// </summary>
    private static AcpRecognition MakeRecognition(AcpRecognition source, string text, long start, long end, List<AcpRecognitionToken> tokens) =>
        new(text, start, end, source.Confidence, new AcpRecognitionMetadata
        {
            EventType = source.Acp.EventType,
            UtteranceID = source.Acp.UtteranceID,
            ResponseText = source.Acp.ResponseText,
            ResultText = source.Acp.ResultText,
            Code = source.Acp.Code,
            Message = source.Acp.Message,
            RuleName = source.Acp.RuleName,
            DetectedStartMilliseconds = start,
            DetectedEndMilliseconds = end,
            Tokens = tokens,
            RawResponseJSON = source.Acp.RawResponseJSON,
        }, source.Language);

    /// <summary>
    /// Uses StringInfo text elements, so surrogate pairs and combining sequences each count as one
    /// grapheme.
    /// </summary>
    private static List<string> Graphemes(string text)
    {
        var result = new List<string>();
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) result.Add(enumerator.GetTextElement());
        return result;
    }

    /// <summary>
    /// Underscores, both full-width and ASCII, become spaces before the text is counted and joined
    /// into the child's text.
    /// </summary>
    private static string NormalizeDisplayText(string text) => text.Replace('＿', ' ').Replace('_', ' ');
    /// <summary>
    /// Classifies text by its last non-whitespace character: full-width or ASCII sentence enders
    /// rank above commas, semicolons and colons.
    /// </summary>
    private static PunctuationPriority Punctuation(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return PunctuationPriority.None;
        var last = trimmed[^1];
        if ("。！？.!?".Contains(last)) return PunctuationPriority.Sentence;
        if ("、，,；;：:".Contains(last)) return PunctuationPriority.Phrase;
        return PunctuationPriority.None;
    }

    private enum PunctuationPriority { None = 0, Phrase = 1, Sentence = 2 }
    private sealed record TokenEntry(int Index, string Text, int StartOffset, int EndOffset);
    private sealed record Candidate(int ItemIndex, int Offset, PunctuationPriority Priority);
}
