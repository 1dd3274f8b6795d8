/*
 * Turns a caret position in pre-edit text into a playback start one second before the timed
 * character there, or returns null when no timing can be trusted; ChangedOffset gives that
 * position as the first differing UTF-16 index.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

/// <summary>Chooses a replay start shortly before the timed position of a local edit.</summary>
public static class TranscriptEditReplayPolicy
{
    /// <summary>
    /// Returns null for translated items, empty or inverted ranges, missing text, and offsets
    /// outside 0 to the text length.
    /// </summary>
    public static long? StartMilliseconds(TranscriptItem item, string? textBeforeEdit, int? utf16Offset)
    {
        if (item.TranslationSource is not null
            || item.EndMilliseconds <= item.StartMilliseconds
            || textBeforeEdit is null
            || utf16Offset is not { } offset
            || offset < 0
            || offset > textBeforeEdit.Length)
        {
            return null;
        }

        // Uses the subtitle map when present, else the source map only if some token has nonempty
        // text and times inside the item.
        var map = item.SubtitleTiming is not null
            ? SubtitleEditingService.Map(item)
            : item.Acp?.Tokens.Any(token =>
                token.StartMilliseconds is { } start
                && token.EndMilliseconds is { } end
                && token.Written.Length > 0
                && start >= item.StartMilliseconds
                && end > start
                && end <= item.EndMilliseconds) == true
                ? SubtitleEditingService.SourceMap(item)
                : null;
        if (map is null) return null;

        var projection = SubtitleEditingService.Updating(map, textBeforeEdit, item.StartMilliseconds, item.EndMilliseconds);
        var characters = projection.Characters;
        if (characters.Count == 0)
            return null;

        var before = 0;
        var index = 0;
        // Skips elements ending at or before the offset, so an offset inside an element selects
        // that element.
        while (index < characters.Count && before + characters[index].Text.Length <= offset)
        {
            before += characters[index].Text.Length;
            index++;
        }
        // Whitespace is skipped forward; if no visible character remains, the last visible one is
        // used with its end time.
        while (index < characters.Count && string.IsNullOrWhiteSpace(characters[index].Text))
            index++;
        var atEnd = index == characters.Count;
        if (atEnd)
        {
            index = characters.Count - 1;
            while (index > 0 && string.IsNullOrWhiteSpace(characters[index].Text))
                index--;
        }

        // Requires a visible source-backed character within 16 positions either side.
        var first = Math.Max(0, index - 16);
        var last = Math.Min(characters.Count - 1, index + 16);
        var hasStableSource = characters
            .Skip(first)
            .Take(last - first + 1)
            .Any(value => value.SourceID is not null && !string.IsNullOrWhiteSpace(value.Text));
        if (!hasStableSource) return null;
        var timestamp = atEnd ? characters[index].EndMilliseconds : characters[index].StartMilliseconds;
        if (timestamp < item.StartMilliseconds || timestamp > item.EndMilliseconds) return null;
        // Example: item 5000–9000, timestamp 5600 gives 5000, and 8000 gives 7000.
        return Math.Max(item.StartMilliseconds, timestamp - 1000);
    }

    /// <summary>
    /// "hello" and "help" give 3; when one string starts the other, the result is the shorter
    /// length.
    /// </summary>
    public static int ChangedOffset(string before, string after)
    {
        var value = 0;
        while (value < Math.Min(before.Length, after.Length) && before[value] == after[value])
            value++;
        return value;
    }
}
