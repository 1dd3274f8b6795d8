/*
 * Edits transcript rows that serve as subtitles, such as delete, retime, reset, text edit, merge
 * and split, while keeping a per-character timing map in step with each row's text. Maps are built
 * in absolute milliseconds, either from recognition tokens (SourceMap) or from stored relative
 * offsets rescaled to the row's current span (Map). Updating then realigns them to new text:
 * characters that still match keep their times, and inserted runs are spread evenly. Stored turns
 * an absolute map back into offsets relative to the row start, which is the form each row keeps.
 * Retimed and ResetTiming return copies, while Attach writes timing into the rows it is given.
 */
using System.Globalization;
using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;

namespace Mibevan.Core.Services;

public static class SubtitleEditingService
{
    /// <summary>
    /// Removes the row with the given id from a new list, leaving the input list as it was. The id
    /// to select next is the row that now sits at the same index, or the new last row. Example:
    /// deleting index 2 of 3 leaves 2 rows, and Min(2, 1) = 1 picks the new last one. The next id
    /// is null when the list becomes empty. An unknown id throws.
    /// </summary>
    public static (List<TranscriptItem> Items, Guid? NextId) Delete(Guid id, List<TranscriptItem> items)
    {
        var index = items
            .FindIndex(item => item.Id == id);
        if (index < 0)
        {
            throw new InvalidOperationException("削除する発話がありません。");
        }

        var next = items.ToList();
        next.RemoveAt(index);
        return (next, next.Count == 0 ? null : next[Math.Min(index, next.Count - 1)].Id);
    }

    /// <summary>
    /// Passes every character start and end, and every boundary LeftEnd and RightStart, through the
    /// time function. Character text and boundary offsets stay as they are. When estimated is true,
    /// every character is marked Estimated; otherwise each keeps its own quality.
    /// </summary>
    static SubtitleTimingMap Transforming(
        SubtitleTimingMap map,
        Func<long, long> time,
        bool estimated = false)
    {
        return new SubtitleTimingMap(
            map.Characters.Select(
                value => value with
                {
                    StartMilliseconds = time(value.StartMilliseconds),
                    EndMilliseconds = time(value.EndMilliseconds),
                    Quality = estimated
                        ? TranscriptTimingQuality.Estimated
                        : value.Quality
                })
                .ToList(),
            map.Boundaries
                .Select(value => value with
                {
                    LeftEnd = time(value.LeftEnd),
                    RightStart = time(value.RightStart)
                })
                .ToList());
    }


    /// <summary>
    /// Converts absolute times into offsets from start, clamped to 0 through end − start. Example:
    /// with start 1000 and end 3000, a character ending at 3500 is stored as 2000. The duration
    /// passed on is at least 1, even for an empty or inverted span, because Map divides by the
    /// stored reference duration.
    /// </summary>
    public static SubtitleCueTiming Stored(
        SubtitleTimingMap map,
        long start,
        long end)
    {
        return new SubtitleCueTiming(
            start,
            Math.Max(1, end - start),
            Transforming(
                map,
                value => Math.Clamp(
                    value - start,
                    0,
                    Math.Max(0, end - start))));
    }
    /// <summary>
    /// Realigns the current map to the edited text within the item's unchanged span. It then
    /// carries the adjusted flag and the original span over from the old timing, so a text edit
    /// keeps the retime history that ResetTiming needs.
    /// </summary>
    public static SubtitleCueTiming EditedTiming(
        TranscriptItem item,
        string text)
    {
        var timing = Stored(
            Updating(Map(item), text, item.StartMilliseconds, item.EndMilliseconds),
            item.StartMilliseconds,
            item.EndMilliseconds);
        return timing with
        {
            IsTimeAdjusted = item.SubtitleTiming?.IsTimeAdjusted ?? false,
            OriginalStartMilliseconds = item.SubtitleTiming?.OriginalStartMilliseconds,
            OriginalEndMilliseconds = item.SubtitleTiming?.OriginalEndMilliseconds
        };
    }
    /// <summary>
    /// Finds how far a row may stretch: from the previous interval's end to the next interval's
    /// start, limited to the recording. The intervals are used in the order given and are not
    /// sorted. It returns null when the id is missing, or when the current interval lies outside
    /// the recording or is empty. The Min and Max with the current span keep it inside the result
    /// even if a neighbour overlaps it. Example: previous ends 1200, current 1000–2000, next starts
    /// 2500, recording 0–5000 gives (1000, 2500).
    /// </summary>
    public static (long Low, long High)? TimingBounds(
        Guid itemID,
        IEnumerable<(Guid ItemID, long Start, long End)> intervals,
        (long Start, long End) recording)
    {
        var ordered = intervals.ToList();
        var index = ordered.FindIndex(item => item.ItemID == itemID);
        if (index < 0)
        {
            return null;
        }
        var current = ordered[index];
        if (current.Start < recording.Start
            || current.End > recording.End
            || current.End <= current.Start)
        {
            return null;
        }
        // The first row is limited only by the recording start, and the last row only by the
        // recording end.
        var previousEnd = index > 0 ? ordered[index - 1].End : recording.Start;
        var nextStart = index + 1 < ordered.Count ? ordered[index + 1].Start : recording.End;
        return (
            Math.Max(recording.Start, Math.Min(current.Start, previousEnd)),
            Math.Min(recording.End, Math.Max(current.End, nextStart)));
    }
    /// <summary>
    /// Checks the new span against the recording and the optional neighbour bounds, then returns a
    /// changed copy. Only start and end change. The stored offsets stay relative, so a later Map
    /// call stretches them over the new span and marks them Estimated.
    /// </summary>
    public static TranscriptItem Retimed(
        TranscriptItem item,
        long start,
        long end,
        long recordingDuration,
        (long Low, long High)? allowedBounds = null)
    {
        if (start < 0 || end <= start || end > recordingDuration)
        {
            throw new InvalidOperationException(
                "録音の範囲内で、開始より後に終了位置を設定してください。");
        }
        if (allowedBounds is { } bounds
            && (start < bounds.Low || end > bounds.High))
        {
            throw new InvalidOperationException(
                "前の発話の終了、または次の発話の開始を越えて時間を延ばすことはできません。");
        }
        var edited = Clone(item);
        // An unchanged span returns the copy without setting the adjusted flag.
        if (start == item.StartMilliseconds && end == item.EndMilliseconds)
        {
            return edited;
        }
        // First adjustment records the original span; the text is never
        // altered by time editing.
        edited.SubtitleTiming ??= Stored(
            Map(item), item.StartMilliseconds, item.EndMilliseconds);
        // The ?? keeps the span recorded at the first adjustment across repeated retimes, so
        // ResetTiming returns to the span from before any edit.
        edited.SubtitleTiming = edited.SubtitleTiming with
        {
            IsTimeAdjusted = true,
            OriginalStartMilliseconds = edited.SubtitleTiming.OriginalStartMilliseconds
                ?? item.StartMilliseconds,
            OriginalEndMilliseconds = edited.SubtitleTiming.OriginalEndMilliseconds
                ?? item.EndMilliseconds
        };
        edited.StartMilliseconds = start;
        edited.EndMilliseconds = end;
        return edited;
    }

    /// <summary>
    /// Rows that were never adjusted come back as a plain copy.
    /// </summary>
    public static TranscriptItem ResetTiming(TranscriptItem item)
    {
        var timing = item.SubtitleTiming;
        if (timing is null || !timing.IsTimeAdjusted)
        {
            return Clone(item);
        }
        // When no original span was recorded, the stored reference span is used instead.
        var start = timing.OriginalStartMilliseconds ?? timing.ReferenceStartMilliseconds;
        var end = timing.OriginalEndMilliseconds
            ?? timing.ReferenceStartMilliseconds + timing.ReferenceDurationMilliseconds;
        // Passing Max(end, current end) as the recording length lets Retimed's range check accept
        // the restored end. No neighbour bounds are applied.
        var restored = Retimed(item, start, end, Math.Max(end, item.EndMilliseconds));
        // Retimed sets IsTimeAdjusted, so it is cleared here together with the recorded originals.
        restored.SubtitleTiming = restored.SubtitleTiming! with
        {
            IsTimeAdjusted = false,
            OriginalStartMilliseconds = null,
            OriginalEndMilliseconds = null
        };
        return restored;
    }

    /// <summary>
    /// Splits text into text elements, so a surrogate pair or a base character with its combining
    /// marks counts as one unit. Every index in the timing maps counts these units, not UTF-16
    /// chars.
    /// </summary>
    public static List<string> Characters(string text)
    {
        var result = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            result.Add((string)enumerator.Current);
        }
        return result;
    }

    /// <summary>
    /// Per-character spans from ACP recognition tokens.
    /// </summary>
    public static SubtitleTimingMap SourceMap(TranscriptItem item)
    {
        var characters = new List<SubtitleTimedCharacter>();
        var index = 0;
        var tokens = item.Acp?.Tokens ?? [];
        // A backward pass records, for each token, the start of the nearest later token that has
        // one. This is used as a fallback end for tokens without an end time.
        var nextTokenStart = new long?[tokens.Count];
        long? upcoming = null;
        for (var token = tokens.Count - 1; token >= 0; token--)
        {
            nextTokenStart[token] = upcoming;
            if (tokens[token].StartMilliseconds is { } start)
            {
                upcoming = start;
            }
        }
        // A token without a start begins where the previous token ended; the first such token
        // begins at the item start.
        var previousEnd = item.StartMilliseconds;
        for (var tokenOrdinal = 0; tokenOrdinal < tokens.Count; tokenOrdinal++)
        {
            var token = tokens[tokenOrdinal];
            var written = Characters(token.Written);
            var nextStart = nextTokenStart[tokenOrdinal];
            // Start is never before the item start. End is at least start and at most the item
            // end, and falls back to the next token's start, then to start itself, which gives
            // zero width.
            var start = Math.Max(
                item.StartMilliseconds,
                token.StartMilliseconds ?? previousEnd);
            var end = Math.Max(
                start,
                Math.Min(
                    item.EndMilliseconds,
                    token.EndMilliseconds ?? nextStart ?? start));
            // The token span is shared evenly among its written characters with integer division.
            // Example: a token at 100–400 with 3 characters gives 100–200, 200–300 and 300–400.
            // Only a single-character token with both times counts as SourceToken quality.
            for (var offset = 0; offset < written.Count; offset++)
            {
                characters.Add(new SubtitleTimedCharacter(
                    written[offset],
                    start + (end - start) * offset / written.Count,
                    start + (end - start) * (offset + 1) / written.Count,
                    written.Count == 1
                        && token.StartMilliseconds is not null
                        && token.EndMilliseconds is not null
                        ? TranscriptTimingQuality.SourceToken
                        : TranscriptTimingQuality.Estimated,
                    item.Id,
                    index++,
                    tokenOrdinal));
            }
            previousEnd = end;
        }
        // With no tokens, or only empty written forms, item.Text is spread evenly over the item
        // span and tagged with the item id and character index.
        if (characters.Count == 0)
        {
            characters = [.. Estimated(item.Text, item.StartMilliseconds, item.EndMilliseconds)
                .Select((value, offset) => value with
                {
                    SourceID = item.Id,
                    SourceCharacterIndex = offset
                })];
        }
        // The token characters come from the written forms, so they are aligned here to
        // EffectiveText.
        return Updating(
            new SubtitleTimingMap(characters, []),
            item.EffectiveText,
            item.StartMilliseconds,
            item.EndMilliseconds);
    }

    /// <summary>
    /// Rebuilds an absolute map for the item's current span. With no stored timing, or a reference
    /// duration of 0 or less, item.Text is spread evenly. Otherwise each stored offset is scaled
    /// linearly from the reference duration to the current duration. Example: reference 2000, item
    /// 1000–5000, offset 500 gives 1000 + floor(500 × 4000 / 2000) = 2000. Characters are marked
    /// Estimated whenever the span moved or changed length.
    /// </summary>
    public static SubtitleTimingMap Map(TranscriptItem item)
    {
        var timing = item.SubtitleTiming;
        SubtitleTimingMap basis;
        if (timing is null || timing.ReferenceDurationMilliseconds <= 0)
        {
            basis = new SubtitleTimingMap(
                Estimated(item.Text, item.StartMilliseconds, item.EndMilliseconds),
                []);
        }
        else
        {
            var duration = Math.Max(
                0,
                item.EndMilliseconds - item.StartMilliseconds);
            basis = Transforming(
                timing.Offsets,
                offset => item.StartMilliseconds
                    + (long)Math.Floor(
                        Math.Clamp(
                            offset,
                            0,
                            timing.ReferenceDurationMilliseconds)
                        * (double)duration
                        / timing.ReferenceDurationMilliseconds),
                item.StartMilliseconds != timing.ReferenceStartMilliseconds
                    || duration != timing.ReferenceDurationMilliseconds);
        }
        return Updating(
            basis,
            item.EffectiveText,
            item.StartMilliseconds,
            item.EndMilliseconds);
    }

    /// <summary>
    /// Aligns a map to new text: first the common prefix and suffix of text elements, then a
    /// longest common subsequence over the middle. Matched characters keep their timing. Each run
    /// of unmatched new characters is spread over the span of the old characters it replaces, or
    /// over the gap between its neighbours when nothing was replaced.
    /// </summary>
    public static SubtitleTimingMap Updating(
        SubtitleTimingMap old,
        string text,
        long start,
        long end)
    {
        var target = Characters(text);
        // Nothing changes when both the map's text and its element sequence already equal the
        // target.
        if (old.Text == text
            && old.Characters.Select(value => value.Text).SequenceEqual(target))
        {
            return old;
        }
        var source = old.Characters.Select(value => value.Text).ToList();
        var prefix = 0;
        while (prefix < Math.Min(source.Count, target.Count)
            && source[prefix] == target[prefix])
        {
            prefix++;
        }
        var suffix = 0;
        // The suffix length is capped so it never reaches into the prefix. Example: for "aa" to
        // "aaa", the prefix is 2 and the suffix is limited to 0.
        while (suffix < Math.Min(source.Count, target.Count) - prefix
            && source[^(suffix + 1)] == target[^(suffix + 1)])
        {
            suffix++;
        }
        var pairs = Enumerable.Range(0, prefix)
            .Select(index => (Source: index, Target: index))
            .ToList();
        var middleSource = source.Count - prefix - suffix;
        var middleTarget = target.Count - prefix - suffix;
        // The table is built only when both middles are non-empty and have at most 1,000,000
        // cells; dividing avoids int overflow in the product. Otherwise the whole middle counts as
        // replaced and is re-estimated.
        if (middleSource > 0 && middleTarget > 0
            && middleSource <= 1_000_000 / middleTarget)
        {
            // A row-major (middleSource + 1) × (middleTarget + 1) table whose row 0 and column 0
            // stay zero.
            var lengths = new int[(middleSource + 1) * (middleTarget + 1)];
            for (var left = 1; left <= middleSource; left++)
            {
                for (var right = 1; right <= middleTarget; right++)
                {
                    lengths[left * (middleTarget + 1) + right] =
                        source[prefix + left - 1] == target[prefix + right - 1]
                        ? lengths[(left - 1) * (middleTarget + 1) + right - 1] + 1
                        : Math.Max(
                            lengths[(left - 1) * (middleTarget + 1) + right],
                            lengths[left * (middleTarget + 1) + right - 1]);
                }
            }
            var matchingLeft = middleSource;
            var matchingRight = middleTarget;
            var matches = new List<(int OldIndex, int NewIndex)>();
            // Backtracks from the bottom-right cell. On a tie it drops a source element first, and
            // it collects matches last to first, which is why they are reversed.
            while (matchingLeft > 0 && matchingRight > 0)
            {
                if (source[prefix + matchingLeft - 1] == target[prefix + matchingRight - 1])
                {
                    matches.Add((prefix + matchingLeft - 1, prefix + matchingRight - 1));
                    matchingLeft--;
                    matchingRight--;
                }
                else if (lengths[(matchingLeft - 1) * (middleTarget + 1) + matchingRight]
                    >= lengths[matchingLeft * (middleTarget + 1) + matchingRight - 1])
                {
                    matchingLeft--;
                }
                else
                {
                    matchingRight--;
                }
            }
            matches.Reverse();
            pairs.AddRange(matches);
        }
        pairs.AddRange(Enumerable.Range(0, suffix)
            .Select(index => (
                source.Count - suffix + index,
                target.Count - suffix + index)));

        var characters = new List<SubtitleTimedCharacter>();
        var previousOld = 0;
        var previousNew = 0;
        // The sentinel pair (source.Count, target.Count) flushes a trailing inserted run. Before
        // each pair, target elements after the previous match form the inserted run, and source
        // elements after the previous match are the ones it replaces.
        foreach (var pair in pairs.Append((Source: source.Count, Target: target.Count)))
        {
            if (pair.Target > previousNew)
            {
                var replaced = old.Characters.GetRange(
                    previousOld,
                    pair.Source - previousOld);
                // Neighbour times are used only when nothing was replaced. Min and Max keep the
                // estimated span ordered even if the neighbours' times cross.
                var left = previousOld > 0
                    ? old.Characters[previousOld - 1].EndMilliseconds
                    : start;
                var right = pair.Source < old.Characters.Count
                    ? old.Characters[pair.Source].StartMilliseconds
                    : end;
                characters.AddRange(Estimated(
                    string.Concat(target.GetRange(
                        previousNew,
                        pair.Target - previousNew)),
                    replaced.FirstOrDefault()?.StartMilliseconds
                        ?? Math.Min(left, right),
                    replaced.LastOrDefault()?.EndMilliseconds
                        ?? Math.Max(left, right)));
            }
            if (pair.Source < source.Count)
            {
                // A matched character keeps its times, quality and source indices.
                characters.Add(old.Characters[pair.Source] with
                {
                    Text = target[pair.Target]
                });
            }
            previousOld = pair.Source + 1;
            previousNew = pair.Target + 1;
        }

        // A boundary survives only if the characters on both sides were matched and are still
        // adjacent. Its offset moves to the new index of the right-hand character. Example: old 2
        // and 3 mapped to new 5 and 6 gives offset 6.
        var positions = pairs.ToDictionary(value => value.Source, value => value.Target);
        var boundaries = old.Boundaries
            .Where(
                value => positions.TryGetValue(value.Offset - 1, out var left)
                    && positions.TryGetValue(value.Offset, out var right)
                    && left + 1 == right)
            .Select(value => value with { Offset = positions[value.Offset] })
            .ToList();
        return new SubtitleTimingMap(characters, boundaries);
    }

    /// <summary>
    /// Spreads a source map across rows whose concatenated Text is the new layout, writing each
    /// row's SubtitleTiming in place and returning the same list. With replacesPunctuation, "。" is
    /// dropped and "、" becomes a space before matching. Boundaries are discarded.
    /// </summary>
    public static List<TranscriptItem> Attach(
        List<TranscriptItem> rows,
        TranscriptItem source,
        SubtitleTimingMap basis,
        bool replacesPunctuation)
    {
        var working = new SubtitleTimingMap(
            basis.Characters
                .Where(value => !replacesPunctuation || value.Text != "。")
                .Select(value => replacesPunctuation && value.Text == "、"
                    ? value with { Text = " " }
                    : value)
                .ToList(),
            []);
        var text = string.Concat(rows.Select(row => row.Text));
        // The direct walk in LayoutMap is tried first. If it fails, Updating realigns the map,
        // estimating timing for unmatched characters.
        var timing = LayoutMap(working, text)
            ?? Updating(working, text, source.StartMilliseconds, source.EndMilliseconds);
        var offset = 0;
        foreach (var row in rows)
        {
            // Each row takes as many characters as its own text has elements, consumed in row
            // order from a running offset.
            var length = Characters(row.Text).Count;
            // Times are clamped into the row span, and the end is taken as no earlier than the
            // start, so no character ends before it begins.
            row.SubtitleTiming = Stored(
                new SubtitleTimingMap(
                    timing.Characters
                        .GetRange(offset, length)
                        .Select(value => value with
                        {
                            StartMilliseconds = Math.Clamp(
                                value.StartMilliseconds,
                                row.StartMilliseconds,
                                row.EndMilliseconds),
                            EndMilliseconds = Math.Clamp(
                                Math.Max(value.StartMilliseconds, value.EndMilliseconds),
                                row.StartMilliseconds,
                                row.EndMilliseconds)
                        })
                        .ToList(),
                    []),
                row.StartMilliseconds,
                row.EndMilliseconds);
            offset += length;
        }
        return rows;
    }

    /// <summary>
    /// Walks the target elements against the source in order. Whitespace reuses a source whitespace
    /// character at the cursor, or else becomes a zero-width Estimated character at the last end,
    /// then the first source start, then 0. Any other element may skip source whitespace and "、" or
    /// "。", but must then match exactly, or the walk returns null. Unused trailing source
    /// characters are ignored.
    /// </summary>
    static SubtitleTimingMap? LayoutMap(SubtitleTimingMap source, string text)
    {
        var cursor = 0;
        var result = new List<SubtitleTimedCharacter>();
        foreach (var value in Characters(text))
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (cursor < source.Characters.Count
                    && string.IsNullOrWhiteSpace(source.Characters[cursor].Text))
                {
                    result.Add(source.Characters[cursor] with { Text = value });
                    cursor++;
                    continue;
                }
                var boundary = result.LastOrDefault()?.EndMilliseconds
                    ?? source.Characters.FirstOrDefault()?.StartMilliseconds
                    ?? 0;
                result.Add(new SubtitleTimedCharacter(
                    value,
                    boundary,
                    boundary,
                    TranscriptTimingQuality.Estimated));
                continue;
            }
            while (cursor < source.Characters.Count
                && source.Characters[cursor].Text != value
                && (string.IsNullOrWhiteSpace(source.Characters[cursor].Text)
                    || source.Characters[cursor].Text is "、" or "。"))
            {
                cursor++;
            }
            if (cursor >= source.Characters.Count
                || source.Characters[cursor].Text != value)
            {
                return null;
            }
            result.Add(source.Characters[cursor] with { Text = value });
            cursor++;
        }
        return new SubtitleTimingMap(result, []);
    }

    /// <summary>
    /// Copies through a JSON round trip with MibevanJson.Options, so the copy holds what those
    /// options write and read.
    /// </summary>
    public static T Clone<T>(T value)
    {
        return JsonSerializer.Deserialize<T>(
            JsonSerializer.Serialize(value, MibevanJson.Options),
            MibevanJson.Options)!;
    }

    /// <summary>
    /// Rows may merge only when recording, recognition run, input, label and recognition start all
    /// match. The previous row must also end no later than the current one starts, or fit the 1 ms
    /// overlap case below.
    /// </summary>
    public static bool CanMerge(TranscriptItem previous, TranscriptItem current)
        => previous.RecordingID == current.RecordingID
            && previous.RecognitionRunID == current.RecognitionRunID
            && previous.InputID == current.InputID
            && previous.Label == current.Label
            && previous.RecognitionStartedAt == current.RecognitionStartedAt
            && (previous.EndMilliseconds <= current.StartMilliseconds
                || HasMinimumDurationInsertionOverlap(previous, current));

    static bool HasMinimumDurationInsertionOverlap(
        TranscriptItem previous,
        TranscriptItem current)
    {
        // The previous row must be exactly 1 ms long, start with the current row, and end no later
        // than the current row's end.
        if (previous.StartMilliseconds != current.StartMilliseconds
            || previous.EndMilliseconds - previous.StartMilliseconds != 1
            || current.EndMilliseconds < previous.EndMilliseconds)
        {
            return false;
        }
        // Its timing must be unadjusted, with a reference start and duration that still match the
        // row, text that still matches, and at least one character.
        if (previous.SubtitleTiming is not { IsTimeAdjusted: false } minimal
            || (current.SubtitleTiming?.IsTimeAdjusted ?? false)
            || minimal.ReferenceStartMilliseconds != previous.StartMilliseconds
            || minimal.ReferenceDurationMilliseconds != 1
            || minimal.Text != previous.EffectiveText
            || minimal.Offsets.Characters.Count == 0)
        {
            return false;
        }
        // Only a stock insertion is promotable: every timing is still an
        // estimate carrying no acoustic evidence of its own.
        return minimal.Offsets.Characters.All(value =>
            value.StartMilliseconds == 0
            && value.EndMilliseconds == 0
            && value.SourceID is null
            && value.SourceCharacterIndex is null
            && value.SourceTokenIndex is null
            && value.Quality == TranscriptTimingQuality.Estimated);
    }

    /// <summary>
    /// Joins two rows into one new row that takes its identity fields from previous. A boundary at
    /// the join records previous end and current start, so a later Split at that point gives back
    /// the original gap. The second map's boundaries are shifted by the first map's character
    /// count.
    /// </summary>
    public static TranscriptItem Merge(TranscriptItem previous, TranscriptItem current)
    {
        if ((previous.SubtitleTiming?.IsTimeAdjusted ?? false)
            || (current.SubtitleTiming?.IsTimeAdjusted ?? false))
        {
            throw new InvalidOperationException(
                "時間を調整した発話は分割・結合できません。開始・終了時間の変更をリセットしてください。");
        }
        if (!CanMerge(previous, current))
        {
            throw new InvalidOperationException("同じ録音・話者で、時間が重ならない直前の発話とだけ結合できます。");
        }
        var first = Map(previous);
        var second = Map(current);
        var offset = first.Characters.Count;
        var timing = new SubtitleTimingMap(
            [.. first.Characters, .. second.Characters],
            [.. first.Boundaries, new SubtitleTimingBoundary(
                    offset,
                    previous.EndMilliseconds,
                    current.StartMilliseconds),
                .. second.Boundaries.Select(value => value with { Offset = value.Offset + offset })]);
        return Row(
            previous,
            Updating(timing, timing.Text, previous.StartMilliseconds, current.EndMilliseconds),
            previous.StartMilliseconds,
            current.EndMilliseconds);
    }

    /// <summary>
    /// Converts the UTF-16 offset into an element index by summing element lengths, and it must
    /// land exactly on a boundary strictly inside the text. Example: "ab😀c" with offset 4 gives
    /// cursor 3, while offset 3 ends the loop with utf16 at 4 and throws.
    /// </summary>
    public static List<TranscriptItem> Split(TranscriptItem item, int utf16Offset)
    {
        if (item.SubtitleTiming?.IsTimeAdjusted ?? false)
        {
            throw new InvalidOperationException(
                "時間を調整した発話は分割・結合できません。開始・終了時間の変更をリセットしてください。");
        }
        var map = Map(item);
        var utf16 = 0;
        var cursor = 0;
        foreach (var value in map.Characters)
        {
            if (utf16 >= utf16Offset)
            {
                break;
            }
            utf16 += value.Text.Length;
            cursor++;
        }
        if (utf16 != utf16Offset || cursor <= 0 || cursor >= map.Characters.Count)
        {
            throw new InvalidOperationException("字幕の途中の文字境界にカーソルを置いてください。");
        }
        var left = map.Characters.Take(cursor).ToList();
        var right = map.Characters.Skip(cursor).ToList();
        if (string.IsNullOrWhiteSpace(string.Concat(left.Select(value => value.Text)))
            || string.IsNullOrWhiteSpace(string.Concat(right.Select(value => value.Text))))
        {
            throw new InvalidOperationException("分割後の字幕が空にならない位置を選んでください。");
        }
        // Split times come from a stored boundary at the cursor, if there is one. Otherwise they
        // are the last non-whitespace end on the left and the first non-whitespace start on the
        // right, which exist because of the check above.
        var boundary = map.Boundaries.FirstOrDefault(value => value.Offset == cursor);
        var leftEnd = boundary?.LeftEnd
            ?? left.Last(value => !string.IsNullOrWhiteSpace(value.Text)).EndMilliseconds;
        var rightStart = boundary?.RightStart
            ?? right.First(value => !string.IsNullOrWhiteSpace(value.Text)).StartMilliseconds;
        // Each side must keep a positive duration, and the two halves must not overlap.
        if (leftEnd <= item.StartMilliseconds
            || rightStart >= item.EndMilliseconds
            || leftEnd > rightStart)
        {
            throw new InvalidOperationException(
                "この位置の時刻を安全に推定できません。別の文字境界を選んでください。");
        }
        // Both halves are new rows with new ids. A boundary exactly at the cursor is dropped, and
        // right-side boundaries are shifted down by the cursor.
        return
        [
            Row(
                item,
                TrimmingLeadingNewlines(new SubtitleTimingMap(
                    left,
                    map.Boundaries.Where(value => value.Offset < cursor).ToList())),
                item.StartMilliseconds,
                leftEnd),
            Row(
                item,
                TrimmingLeadingNewlines(new SubtitleTimingMap(
                    right,
                    map.Boundaries
                        .Where(value => value.Offset > cursor)
                        .Select(value => value with { Offset = value.Offset - cursor })
                        .ToList())),
                rightStart,
                item.EndMilliseconds)
        ];
    }

    /// <summary>
    /// Drops leading elements made entirely of line-break characters, so a half that starts after a
    /// break does not begin with it. Spaces are kept. Boundaries at or before the dropped count are
    /// removed, and the rest are shifted.
    /// </summary>
    static SubtitleTimingMap TrimmingLeadingNewlines(SubtitleTimingMap timing)
    {
        var count = timing.Characters
            .TakeWhile(value =>
                value.Text.Length > 0
                && value.Text.All(character => character is '\n'
                    or '\v'
                    or '\f'
                    or '\r'
                    or '\u0085'
                    or '\u2028'
                    or '\u2029'))
            .Count();
        return new SubtitleTimingMap(
            timing.Characters.Skip(count).ToList(),
            timing.Boundaries
                .Where(value => value.Offset > count)
                .Select(value => value with { Offset = value.Offset - count })
                .ToList());
    }

    /// <summary>
    /// Builds a new row with a fresh id and creation time, copying identity fields from source. Its
    /// text comes from the map, and its timing is stored relative to start and end.
    /// </summary>
    static TranscriptItem Row(
        TranscriptItem source,
        SubtitleTimingMap timing,
        long start,
        long end)
        => new()
        {
            Id = Guid.NewGuid(),
            InputID = source.InputID,
            RecordingID = source.RecordingID,
            RecognitionRunID = source.RecognitionRunID,
            RecognitionLanguage = source.RecognitionLanguage,
            Label = source.Label,
            ColorHex = source.ColorHex,
            RecognitionStartedAt = source.RecognitionStartedAt,
            StartMilliseconds = start,
            EndMilliseconds = end,
            Text = timing.Text,
            SubtitleTiming = Stored(timing, start, end),
            CreatedAt = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Spreads text evenly with integer division. Example: "abc" over 0–100 gives 0–33, 33–66 and
    /// 66–100. Empty text yields an empty list without dividing, and an inverted span puts every
    /// character at start.
    /// </summary>
    static List<SubtitleTimedCharacter> Estimated(string text, long start, long end)
    {
        var characters = Characters(text);
        var duration = Math.Max(0, end - start);
        return characters.Select((value, index) => new SubtitleTimedCharacter(
                value,
                start + (duration * index / characters.Count),
                start + (duration * (index + 1) / characters.Count),
                TranscriptTimingQuality.Estimated))
            .ToList();
    }
}
