/*
 * Builds a timed edit record for a transcript item by aligning the edited text's graphemes with
 * source graphemes. Source graphemes come from ACP tokens, or else from the item text spread
 * evenly over the item's range. Save returns early when the text is unchanged, otherwise calls
 * Align and moves the previous edit onto the revision list. Align uses a full LCS match, or a
 * prefix/suffix match when the inputs exceed the cell cap. It then walks the edited graphemes,
 * turning runs of consecutive matches into Original spans and the gaps between them into Insertion
 * or Replacement spans.
 */
using System.Globalization;
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

/// <summary>Preserves source timing for unchanged graphemes and assigns edited material to its actual document range.</summary>
public static class TranscriptEditAligner
{
    /// <summary>
    /// Caps the source-by-target product for the LCS table, which holds (source+1)×(target+1) ints;
    /// above it Align falls back to the prefix/suffix match.
    /// </summary>
    private const long MaximumLcsCells = 4_000_000;

    /// <summary>
    /// Returns null when there is no edit and the text equals the original, and returns the
    /// existing edit when the text equals it, so repeated saves add no revision. Otherwise the old
    /// edit's text, spans and quality become a new revision stamped with its UpdatedAt, placed
    /// after clones of its earlier revisions.
    /// </summary>
    public static TranscriptEdit? Save(TranscriptItem item, string editedText, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A null edit counts as empty text, which Align turns into no spans.
        editedText ??= string.Empty;
        if (item.Edit is null && string.Equals(editedText, item.Text, StringComparison.Ordinal))
            return null;
        if (item.Edit is not null && string.Equals(editedText, item.Edit.Text, StringComparison.Ordinal))
            return item.Edit;
        var (spans, quality) = Align(item, editedText);
        return new TranscriptEdit
        {
            Text = editedText,
            Spans = spans,
            SourceStartMilliseconds = item.StartMilliseconds,
            SourceEndMilliseconds = item.EndMilliseconds,
            TimingQuality = quality,
            Revisions = item.Edit is null
                ? []
                : [.. item.Edit.Revisions.Select(Clone), new TranscriptEditRevision
                {
                    Id = Guid.NewGuid(),
                    Text = item.Edit.Text,
                    Spans = item.Edit.Spans.Select(Clone).ToList(),
                    TimingQuality = item.Edit.TimingQuality,
                    CreatedAt = item.Edit.UpdatedAt
                }],
            UpdatedAt = now ?? DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Spans come back in edited-text order and cover every edited grapheme; deleted source
    /// graphemes get no span. Overall quality is SourceToken only when every span has it, and
    /// insertions and replacements are always Estimated.
    /// </summary>
    public static (List<TranscriptEditSpan> Spans, TranscriptTimingQuality Quality) Align(TranscriptItem item, string editedText)
    {
        var source = SourceGlyphs(item);
        var target = Graphemes(editedText);
        if (target.Count == 0)
            return ([], TranscriptTimingQuality.DocumentRange);
        // With no source graphemes there is nothing to align, so the whole text gets one span over
        // the item's range.
        if (source.Count == 0)
            return ([DocumentRange(editedText, item.StartMilliseconds, item.EndMilliseconds)],
                TranscriptTimingQuality.DocumentRange);
        // The product is computed as a long so it cannot overflow int before the comparison.
        var matches = (long)source.Count * target.Count <= MaximumLcsCells
            ? LcsMatches(source.Select(value => value.Text).ToArray(), target)
            : PrefixSuffixMatches(source.Select(value => value.Text).ToArray(), target);
        if (matches.Count == 0)
            return ([DocumentRange(editedText, item.StartMilliseconds, item.EndMilliseconds)],
                TranscriptTimingQuality.DocumentRange);
        var spans = new List<TranscriptEditSpan>();
        // Holds the source index just past the last consumed glyph; a gap replaces source material
        // only when the next match lies beyond it.
        var cursor = 0;
        var matchIndex = 0;
        var targetIndex = 0;
        while (targetIndex < target.Count)
        {
            // A run grows while target and source indices both advance by one. A source jump ends
            // the run, and the next pass starts a new Original span at once, so skipped source
            // glyphs are dropped. Example: source "abc" edited to "ac" gives matches (0,0),(2,1)
            // and spans "a" over 0–1 and "c" over 2–3.
            if (matchIndex < matches.Count && matches[matchIndex].Target == targetIndex)
            {
                var first = matches[matchIndex];
                var last = first;
                var exact = new List<string> { target[targetIndex] };
                matchIndex++;
                targetIndex++;
                while (matchIndex < matches.Count && matches[matchIndex].Target == targetIndex && matches[matchIndex].Source == last.Source + 1)
                {
                    last = matches[matchIndex++];
                    exact.Add(target[targetIndex++]);
                }
                // A run keeps SourceToken quality only if all its glyphs came from tokens that
                // carry both times.
                spans.Add(MakeSpan(string.Concat(exact), first.Source, last.Source + 1, source, TranscriptEditSpanKind.Original,
                    source.Skip(first.Source).Take(last.Source - first.Source + 1).All(value => value.Exact)
                        ? TranscriptTimingQuality.SourceToken
                        : TranscriptTimingQuality.Estimated));
                cursor = last.Source + 1;
                continue;
            }
            // The gap runs to the next match, or to the end of both sequences after the last
            // match. Example: "abc" edited to "abXc" leaves "X" with nextSource 2 equal to cursor
            // 2, so it is a zero-width Insertion; "aXc" skips source "b", so "X" replaces source
            // 1–2.
            var nextSource = matchIndex < matches.Count ? matches[matchIndex].Source : source.Count;
            var nextTarget = matchIndex < matches.Count ? matches[matchIndex].Target : target.Count;
            var text = string.Concat(target.GetRange(targetIndex, nextTarget - targetIndex));
            var kind = nextSource > cursor ? TranscriptEditSpanKind.Replacement : TranscriptEditSpanKind.Insertion;
            spans.Add(MakeInsertionOrReplacement(text, cursor, nextSource, source, item, kind));
            cursor = nextSource;
            targetIndex = nextTarget;
        }
        var quality = spans.All(value => value.TimingQuality == TranscriptTimingQuality.SourceToken)
            ? TranscriptTimingQuality.SourceToken
            : TranscriptTimingQuality.Estimated;
        return (spans, quality);
    }

    /// <summary>
    /// Fills table[i,j] backward with the LCS length of source from i and target from j. It then
    /// walks forward, taking equal pairs and otherwise skipping the side that keeps the longer
    /// remainder, skipping source on ties. Pairs come out increasing in both indices, which Align
    /// relies on.
    /// </summary>
    private static List<(int Source, int Target)> LcsMatches(IReadOnlyList<string> source, IReadOnlyList<string> target)
    {
        var table = new int[source.Count + 1, target.Count + 1];
        for (var sourceIndex = source.Count - 1; sourceIndex >= 0; sourceIndex--)
            for (var targetIndex = target.Count - 1; targetIndex >= 0; targetIndex--)
                table[sourceIndex, targetIndex] = source[sourceIndex] == target[targetIndex]
                    ? table[sourceIndex + 1, targetIndex + 1] + 1
                    : Math.Max(table[sourceIndex + 1, targetIndex], table[sourceIndex, targetIndex + 1]);
        var result = new List<(int Source, int Target)>();
        var leftIndex = 0;
        var rightIndex = 0;
        while (leftIndex < source.Count && rightIndex < target.Count)
        {
            if (source[leftIndex] == target[rightIndex])
                result.Add((leftIndex++, rightIndex++));
            else if (table[leftIndex + 1, rightIndex] >= table[leftIndex, rightIndex + 1])
                leftIndex++;
            else
                rightIndex++;
        }
        return result;
    }

    /// <summary>
    /// Matches only the common prefix and then the common suffix of the rest, so a change anywhere
    /// in the middle becomes one gap; the suffix stops at the prefix length so the two never
    /// overlap. Example: "abcd" against "abXd" gives (0,0),(1,1),(3,3).
    /// </summary>
    private static List<(int Source, int Target)> PrefixSuffixMatches(IReadOnlyList<string> source, IReadOnlyList<string> target)
    {
        var result = new List<(int, int)>();
        var prefix = 0;
        while (prefix < source.Count && prefix < target.Count && source[prefix] == target[prefix])
            result.Add((prefix, prefix++));

        var sourceEnd = source.Count - 1;
        var targetEnd = target.Count - 1;
        var suffix = new List<(int, int)>();
        while (sourceEnd >= prefix && targetEnd >= prefix && source[sourceEnd] == target[targetEnd])
            suffix.Add((sourceEnd--, targetEnd--));
        // Reversing keeps all pairs in ascending order.
        suffix.Reverse();
        result.AddRange(suffix);
        return result;
    }

    /// <summary>
    /// Tokens missing either time borrow the item's range and are marked inexact; without tokens no
    /// glyph is exact and the token index is null. Example: a token from 1000 to 1300 with three
    /// graphemes gives 1000–1100, 1100–1200 and 1200–1300.
    /// </summary>
    private static List<SourceGlyph> SourceGlyphs(TranscriptItem item)
    {
        if (item.Acp?.Tokens.Count > 0)
        {
            var result = new List<SourceGlyph>();
            var sequence = 0;
            for (var tokenIndex = 0; tokenIndex < item.Acp.Tokens.Count; tokenIndex++)
            {
                var token = item.Acp.Tokens[tokenIndex];
                // Full-width and ASCII underscores become spaces, so they compare equal to spaces
                // in the edited text.
                var glyphs = Graphemes(token.Written.Replace('＿', ' ').Replace('_', ' '));
                var timed = token.StartMilliseconds is not null && token.EndMilliseconds is not null;
                var start = token.StartMilliseconds ?? item.StartMilliseconds;
                var end = token.EndMilliseconds ?? item.EndMilliseconds;
                for (var index = 0; index < glyphs.Count; index++)
                {
                    // Math.Max(1, …) guards the division, and the clamp keeps End no earlier than
                    // Start even if a token ends before it starts.
                    var glyphStart = start + (long)Math.Round((end - start) * (double)index / Math.Max(1, glyphs.Count));
                    var glyphEnd = start + (long)Math.Round((end - start) * (double)(index + 1) / Math.Max(1, glyphs.Count));
                    result.Add(new(glyphs[index], sequence++, tokenIndex, glyphStart, Math.Max(glyphStart, glyphEnd), timed));
                }
            }
            return result;
        }
        var fallback = Graphemes(item.Text);
        return fallback.Select((text, index) => new SourceGlyph(
            text,
            index,
            null,
            item.StartMilliseconds + (long)Math.Round((item.EndMilliseconds - item.StartMilliseconds) * (double)index / Math.Max(1, fallback.Count)),
            item.StartMilliseconds + (long)Math.Round((item.EndMilliseconds - item.StartMilliseconds) * (double)(index + 1) / Math.Max(1, fallback.Count)),
            false)).ToList();
    }

    /// <summary>
    /// Covers source glyphs [sourceStart, sourceEnd), timed from the first glyph's start to the
    /// last glyph's end; the token end index is exclusive, hence the +1. At least one glyph is read
    /// even for an empty range, and a range past the end gives null token indices and zero times.
    /// </summary>
    private static TranscriptEditSpan MakeSpan(
        string text,
        int sourceStart,
        int sourceEnd,
        IReadOnlyList<SourceGlyph> source,
        TranscriptEditSpanKind kind,
        TranscriptTimingQuality quality)
    {
        var sourceSlice = source.Skip(sourceStart).Take(Math.Max(1, sourceEnd - sourceStart)).ToArray();
        return new TranscriptEditSpan
        {
            Id = Guid.NewGuid(),
            Text = text,
            SourceCharacterStartIndex = sourceStart,
            SourceCharacterEndIndex = sourceEnd,
            SourceTokenStartIndex = sourceSlice.FirstOrDefault()?.TokenIndex,
            SourceTokenEndIndex = sourceSlice.LastOrDefault()?.TokenIndex is { } lastToken ? lastToken + 1 : null,
            StartMilliseconds = sourceSlice.FirstOrDefault()?.Start ?? 0,
            EndMilliseconds = sourceSlice.LastOrDefault()?.End ?? 0,
            Kind = kind,
            TimingQuality = quality
        };
    }

    /// <summary>
    /// Replacements reuse MakeSpan over the replaced glyphs with Estimated quality. An insertion is
    /// zero-length at the preceding glyph's end, at the following glyph's start when nothing
    /// precedes it, or at the item start when there are no glyphs. Both token indices name the
    /// following glyph's token, or are null at the end.
    /// </summary>
    private static TranscriptEditSpan MakeInsertionOrReplacement(
        string text,
        int sourceStart,
        int sourceEnd,
        IReadOnlyList<SourceGlyph> source,
        TranscriptItem item,
        TranscriptEditSpanKind kind)
    {
        if (kind == TranscriptEditSpanKind.Replacement)
            return MakeSpan(text, sourceStart, sourceEnd, source, kind, TranscriptTimingQuality.Estimated);
        var boundary = sourceStart > 0 ? source[sourceStart - 1].End : sourceStart < source.Count ? source[sourceStart].Start : item.StartMilliseconds;
        return new TranscriptEditSpan
        {
            Id = Guid.NewGuid(),
            Text = text,
            SourceCharacterStartIndex = sourceStart,
            SourceCharacterEndIndex = sourceStart,
            SourceTokenStartIndex = sourceStart < source.Count ? source[sourceStart].TokenIndex : null,
            SourceTokenEndIndex = sourceStart < source.Count ? source[sourceStart].TokenIndex : null,
            StartMilliseconds = boundary,
            EndMilliseconds = boundary,
            Kind = kind,
            TimingQuality = TranscriptTimingQuality.Estimated
        };
    }
    /// <summary>
    /// Carries no source indices and spans the whole given time range.
    /// </summary>
    private static TranscriptEditSpan DocumentRange(string text, long start, long end) => new()
    {
        Id = Guid.NewGuid(),
        Text = text,
        StartMilliseconds = start,
        EndMilliseconds = end,
        Kind = TranscriptEditSpanKind.Replacement,
        TimingQuality = TranscriptTimingQuality.DocumentRange
    };

    /// <summary>
    /// Splits into text elements so a base letter with combining marks, or a surrogate pair, stays
    /// a single unit when compared.
    /// </summary>
    private static List<string> Graphemes(string text)
    {
        var result = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) result.Add(enumerator.GetTextElement());
        return result;
    }

    /// <summary>
    /// Builds a new span with the same Id and values, so stored revisions hold their own span
    /// instances.
    /// </summary>
    private static TranscriptEditSpan Clone(TranscriptEditSpan value) => new()
    {
        Id = value.Id,
        Text = value.Text,
        SourceCharacterStartIndex = value.SourceCharacterStartIndex,
        SourceCharacterEndIndex = value.SourceCharacterEndIndex,
        SourceTokenStartIndex = value.SourceTokenStartIndex,
        SourceTokenEndIndex = value.SourceTokenEndIndex,
        StartMilliseconds = value.StartMilliseconds,
        EndMilliseconds = value.EndMilliseconds,
        Kind = value.Kind,
        TimingQuality = value.TimingQuality
    };

    /// <summary>
    /// Copies a revision along with its spans, keeping its Id and CreatedAt.
    /// </summary>
    private static TranscriptEditRevision Clone(TranscriptEditRevision value) => new()
    {
        Id = value.Id,
        Text = value.Text,
        Spans = value.Spans.Select(Clone).ToList(),
        TimingQuality = value.TimingQuality,
        CreatedAt = value.CreatedAt
    };

    /// <summary>
    /// One source grapheme: its index across all tokens, its token (null for the text fallback),
    /// its interpolated time, and whether that time came from a token with both bounds.
    /// </summary>
    private sealed record SourceGlyph(
        string Text,
        int CharacterIndex,
        int? TokenIndex,
        long Start,
        long End,
        bool Exact);
}
