/*
 * Turns transcript items into plain text, CSV, SRT or SBV output, and builds a subtitle child
 * session from a source session. Export sorts the items and dispatches by format. Both subtitle
 * formats go through SubtitleCues, which picks one cue strategy per item: keep the original
 * boundaries, split translation blocks, emit one cue for non-Japanese text, or split Japanese text
 * by per-grapheme timing. Japanese splitting times each grapheme from recognizer tokens and edit
 * spans, cuts at full stops, and then fits cues and lines by scoring break points. The scoring
 * avoids splitting Latin phrases and Japanese dependent tokens. The only shared state is the
 * static read-only token sets used by that scoring.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;

namespace Mibevan.Core.Services;

/// <summary>
/// JapaneseCues clamps CharactersPerLine to 1–100 and MaximumLineCount to 1–4. Cues checks
/// PreservesCueBoundaries first, then SplitsTranslationBlocks, then Language. TargetLanguageCode is
/// read only on the translation path. RemovesBackchannels has an effect only for Japanese output
/// without PreservesCueBoundaries.
/// </summary>
public sealed record SubtitleExportSettings(
    SubtitleExportLanguage Language,
    int CharactersPerLine,
    int MaximumLineCount,
    bool ReplacesJapanesePunctuation,
    string? TargetLanguageCode,
    bool SplitsTranslationBlocks,
    bool PreservesCueBoundaries,
    bool RemovesBackchannels);

/// <summary>
/// Times are item-timeline milliseconds, and Text may hold '\n' between wrapped lines.
/// </summary>
public sealed record SubtitleCue(long StartMilliseconds, long EndMilliseconds, string Text);

public static class TranscriptExportService
{
    /// <summary>
    /// One grapheme with its own time slice. TimedGlyphs yields exactly one of these per grapheme
    /// of the item's newline-flattened effective text.
    /// </summary>
    private sealed record TimedGlyph(string Text, long StartMilliseconds, long EndMilliseconds);
    /// <summary>
    /// A character or whitespace-separated word of translated text. The two flags record whether
    /// whitespace, or a line break, came before it in the source; they drive boundary strength and
    /// how units are re-joined.
    /// </summary>
    private sealed record TranslationUnit(string Text, bool HasSpaceBefore, bool HasNewlineBefore);
    /// <summary>
    /// Half-open range [Start, End) of unit indices within one sentence's unit list.
    /// </summary>
    private readonly record struct TranslationSegment(int Start, int End) { public int UnitCount => End - Start; }

    /// <summary>
    /// In JapaneseBoundaryScore, a line or cue break right after one of these particles scores 55
    /// lower, which makes it more attractive.
    /// </summary>
    private static readonly HashSet<string> ParticleTokens =
    [
        "は", "が", "を", "に", "へ", "で", "と", "の", "も", "や", "か", "から", "まで", "より",
        "など", "だけ", "ほど", "くらい", "ぐらい", "って", "ばかり", "こそ", "でも"
    ];

    /// <summary>
    /// A break right after one of these auxiliaries scores 35 lower, but only when no particle
    /// matched at the same spot.
    /// </summary>
    private static readonly HashSet<string> AuxiliaryTokens =
    [
        "です", "ます", "でし", "まし", "だ", "た", "ない", "たい", "ぬ", "ん", "れる", "られる",
        "せる", "させる", "そう", "よう", "らしい"
    ];

    /// <summary>
    /// These suffixes feed only DependentTokens, so a break just before a counter or honorific such
    /// as さん is penalized.
    /// </summary>
    private static readonly HashSet<string> SuffixTokens =
    [
        "さん", "様", "さま", "ちゃん", "君", "くん", "氏", "殿", "的", "性", "化", "回", "人", "名",
        "件", "個", "本", "枚", "台", "歳", "才", "円", "時", "分", "秒", "年", "月", "日"
    ];

    /// <summary>
    /// A break right before any particle, auxiliary or suffix costs 700 points, which keeps such
    /// tokens attached to the word before them.
    /// </summary>
    private static readonly HashSet<string> DependentTokens =
        [.. ParticleTokens, .. AuxiliaryTokens, .. SuffixTokens];

    /// <summary>
    /// A break right after one of these prefixes also costs 700 points, so a prefix stays on the
    /// same line as the word that follows it.
    /// </summary>
    private static readonly HashSet<string> PrefixTokens =
        ["お", "ご", "御", "第", "約", "各", "全"];

    /// <summary>
    /// Builds a finished child session of role Subtitle. Each source transcript item is replaced by
    /// one row per subtitle cue. The original items are kept in SubtitleSources.
    /// </summary>
    public static MibevanSession CreateSubtitleSession(
        MibevanSession source,
        SubtitleExportSettings settings)
    {
        var json = JsonSerializer.Serialize(source, MibevanJson.Options);
        // Round-tripping through JSON with the shared options gives the child a separate object
        // graph. Assigning to the child's collections below therefore leaves the source untouched.
        var child = JsonSerializer.Deserialize<MibevanSession>(json, MibevanJson.Options)!;
        // Without a fresh Id, the child would carry the source session's identity.
        child.Id = Guid.NewGuid();
        child.Title = $"{source.Title}（字幕用）";
        child.SessionRole = MibevanSessionRole.Subtitle;
        // Links the child back to the source session and to the source's artifact owner session.
        child.SubtitleMetadata = new SubtitleSessionMetadata(
            source.Id,
            source.ArtifactOwnerSessionID);
        // Translation state is not carried into the subtitle child; both the configurations and
        // the translation lists start empty.
        child.TranslationMetadata = null;
        child.RealtimeTranslationConfiguration = null;
        child.Translations = [];
        child.RealtimeTranslations = [];
        child.CreatedAt = child.UpdatedAt = DateTimeOffset.UtcNow;
        child.State = MibevanSessionState.Completed;
        // Keeps a clone of the original transcripts alongside the generated cue rows.
        child.SubtitleSources = SubtitleEditingService.Clone(source.Transcripts);
        // Each source item expands independently into zero or more cue rows, and the rows keep the
        // item's input, recording, run, label and colour.
        child.Transcripts = source.Transcripts.SelectMany(item =>
        {
            // Backchannel removal is switched off here, so SubtitleCues drops nothing before
            // Attach. The same filter, with the caller's settings, runs on Attach's returned rows
            // at the end of this lambda.
            var oneSourceCueSettings = settings with { RemovesBackchannels = false };
            var materializedCues = SubtitleCues(
                new[] { item },
                oneSourceCueSettings)
                .Select(cue => new TranscriptItem
                {
                    Id = Guid.NewGuid(),
                    InputID = item.InputID,
                    RecordingID = item.RecordingID,
                    RecognitionRunID = item.RecognitionRunID,
                    RecognitionLanguage = item.RecognitionLanguage,
                    Label = item.Label,
                    ColorHex = item.ColorHex,
                    RecognitionStartedAt = item.RecognitionStartedAt,
                    StartMilliseconds = cue.StartMilliseconds,
                    EndMilliseconds = cue.EndMilliseconds,
                    Text = cue.Text,
                    CreatedAt = child.CreatedAt
                }).ToList();
            // When the recomputed glyph list has the same length as the map's characters, each map
            // character takes its glyph's timing index for index. Otherwise the map keeps its own
            // times.
            var map = SubtitleEditingService.SourceMap(item);
            var sourceGlyphs = TimedGlyphs(item);
            if (sourceGlyphs.Count == map.Characters.Count)
            {
                for (var index = 0; index < sourceGlyphs.Count; index++)
                    map.Characters[index] = map.Characters[index] with
                    {
                        StartMilliseconds = sourceGlyphs[index].StartMilliseconds,
                        EndMilliseconds = sourceGlyphs[index].EndMilliseconds
                    };
            }
            // The flag passed to Attach is true only for Japanese output with punctuation
            // replacement, which is the same condition under which FormattedSubtitleText rewrote
            // the cue text.
            return SubtitleEditingService.Attach(
                    materializedCues,
                    item,
                    map,
                    settings.Language == SubtitleExportLanguage.Japanese
                    && settings.ReplacesJapanesePunctuation)
                .Where(row => ShouldKeepSubtitle(row.Text, settings));
        }).ToList();
        return child;
    }

    public static string Export(
        IEnumerable<TranscriptItem> transcripts,
        MibevanSessionType sessionType,
        TranscriptExportFormat format,
        SubtitleExportSettings? subtitleSettings = null,
        IEnumerable<RealtimeTranscriptTranslation>? realtimeTranslations = null)
    {
        // OrderBy is stable, so items with equal AbsoluteStartDate keep their input order. The
        // subtitle formats re-sort by StartMilliseconds inside SubtitleCues anyway.
        var items = transcripts.OrderBy(item => item.AbsoluteStartDate).ToArray();
        return format switch
        {
            TranscriptExportFormat.PlainText => PlainText(items, sessionType),
            TranscriptExportFormat.Csv => Csv(items, sessionType, realtimeTranslations),
            TranscriptExportFormat.Srt => Srt(items, subtitleSettings ?? DefaultSettings()),
            TranscriptExportFormat.Sbv => Sbv(items, subtitleSettings ?? DefaultSettings()),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>
    /// Maps each export format to its file extension and throws for any other enum value, matching
    /// the switch in Export.
    /// </summary>
    public static string Extension(TranscriptExportFormat format) => format switch
    {
        TranscriptExportFormat.PlainText => ".txt",
        TranscriptExportFormat.Csv => ".csv",
        TranscriptExportFormat.Srt => ".srt",
        TranscriptExportFormat.Sbv => ".sbv",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    /// <summary>
    /// Writes one line per non-empty item. For example, a Media item at 65000 ms labelled A with
    /// text hi becomes "[00:01:05] A: hi". Other session types use local wall-clock time from
    /// AbsoluteStartDate instead.
    /// </summary>
    private static string PlainText(IEnumerable<TranscriptItem> items, MibevanSessionType sessionType)
    {
        var builder = new StringBuilder();
        foreach (var item in items)
        {
            // Normalize flattens line breaks into spaces, so a multi-line item still produces a
            // single output line.
            var text = Normalize(item.EffectiveText);
            if (text.Length is 0) continue;
            var time = sessionType == MibevanSessionType.Media
                ? Timeline(item.StartMilliseconds)
                : item.AbsoluteStartDate.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            builder.Append('[').Append(time).Append("] ")
                .Append(item.Label).Append(": ")
                .AppendLine(text);
        }
        return builder.ToString();
    }

    private static string Csv(
        IEnumerable<TranscriptItem> items,
        MibevanSessionType sessionType,
        IEnumerable<RealtimeTranscriptTranslation>? realtimeTranslations)
    {
        // Rows whose text is empty after normalization are dropped before the translation lookup,
        // so translations of those rows are ignored too.
        var rows = items.Where(item => Normalize(item.EffectiveText).Length > 0).ToArray();
        var rowIds = rows.Select(item => item.Id).ToHashSet();
        // Keeps the newest translation per source transcript by CreatedAt. Because the comparison
        // is strict, the first one seen wins a tie. Pass-through translations, empty ones and
        // those for rows not exported are skipped.
        var latestTranslation = new Dictionary<Guid, RealtimeTranscriptTranslation>();
        foreach (var translation in realtimeTranslations ?? [])
        {
            if (translation.IsPassThrough
                || !rowIds.Contains(translation.SourceTranscriptID)
                || Normalize(translation.Text).Length is 0)
            {
                continue;
            }
            if (!latestTranslation.TryGetValue(
                    translation.SourceTranscriptID,
                    out var current)
                || current.CreatedAt < translation.CreatedAt)
            {
                latestTranslation[translation.SourceTranscriptID] = translation;
            }
        }
        // The translation column appears only when at least one exported row has a usable
        // translation. When it appears, rows without one still get an empty field, so every row
        // has the same column count.
        var includesTranslation = latestTranslation.Count > 0;
        var builder = new StringBuilder(
            includesTranslation
                ? "開始,終了,話者,内容,翻訳結果\r\n"
                : "開始,終了,話者,内容\r\n");
        foreach (var item in rows)
        {
            var text = Normalize(item.EffectiveText);
            // Media sessions print offsets on the recording timeline. Other sessions print
            // absolute local timestamps with milliseconds.
            var start = sessionType == MibevanSessionType.Media
                ? Timeline(item.StartMilliseconds)
                : item.AbsoluteStartDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // For non-Media sessions the end time is RecognitionStartedAt plus EndMilliseconds,
            // while the start comes from AbsoluteStartDate.
            var end = sessionType == MibevanSessionType.Media
                ? Timeline(item.EndMilliseconds)
                : item.RecognitionStartedAt.AddMilliseconds(item.EndMilliseconds).ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Every field is quoted by CsvField, and rows end with CRLF, as in the header.
            builder.Append(CsvField(start)).Append(',').Append(CsvField(end)).Append(',')
                .Append(CsvField(item.Label)).Append(',').Append(CsvField(text));
            if (includesTranslation)
            {
                var translationText = latestTranslation.TryGetValue(item.Id, out var translation)
                    ? Normalize(translation.Text)
                    : "";
                builder.Append(',').Append(CsvField(translationText));
            }
            builder.Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Numbers cues from 1 and separates them with a blank line. A trailing newline is written only
    /// when there is at least one cue. For example, a cue from 0 to 1500 ms reading こんにちは gives
    /// "1\n00:00:00,000 --&gt; 00:00:01,500\nこんにちは\n".
    /// </summary>
    private static string Srt(
        IEnumerable<TranscriptItem> items,
        SubtitleExportSettings settings)
    {
        var cues = SubtitleCues(items, settings).ToArray();
        var builder = new StringBuilder();
        for (var index = 0; index < cues.Length; index++)
        {
            var cue = cues[index];
            if (index > 0) builder.Append("\n\n");
            builder.Append(index + 1).Append('\n')
                .Append(SrtTime(cue.StartMilliseconds)).Append(" --> ").Append(SrtTime(cue.EndMilliseconds)).Append('\n')
                .Append(cue.Text);
        }
        if (cues.Length > 0) builder.Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// Same layout as Srt but without index lines, and with "start,end" written as H:MM:SS.mmm. For
    /// example, a cue from 0 to 1500 ms gives "0:00:00.000,0:00:01.500".
    /// </summary>
    private static string Sbv(
        IEnumerable<TranscriptItem> items,
        SubtitleExportSettings settings)
    {
        var cues = SubtitleCues(items, settings).ToArray();
        var builder = new StringBuilder();
        for (var index = 0; index < cues.Length; index++)
        {
            var cue = cues[index];
            if (index > 0) builder.Append("\n\n");
            builder.Append(SbvTime(cue.StartMilliseconds)).Append(',')
                .Append(SbvTime(cue.EndMilliseconds)).Append('\n')
                .Append(cue.Text);
        }
        if (cues.Length > 0) builder.Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// Items are ordered by StartMilliseconds, with CreatedAt breaking ties. Cues are appended item
    /// by item and never re-sorted, so overlapping items keep their cues grouped. The backchannel
    /// filter runs last, over the whole list.
    /// </summary>
    public static IReadOnlyList<SubtitleCue> SubtitleCues(
        IEnumerable<TranscriptItem> items,
        SubtitleExportSettings settings)
    {
        var cues = new List<SubtitleCue>();
        foreach (var item in items.OrderBy(item => item.StartMilliseconds).ThenBy(item => item.CreatedAt))
            cues.AddRange(Cues(item, settings));

        cues.RemoveAll(cue => !ShouldKeepSubtitle(cue.Text, settings));
        return cues;
    }

    /// <summary>
    /// Returns true (keep) unless backchannel removal is on, cue boundaries are not preserved, and
    /// the language is Japanese. Only then does the text decide.
    /// </summary>
    private static bool ShouldKeepSubtitle(string text, SubtitleExportSettings settings)
    {
        if (!settings.RemovesBackchannels
            || settings.PreservesCueBoundaries
            || settings.Language != SubtitleExportLanguage.Japanese)
            return true;
        return !IsBackchannelOnly(text);
    }

    /// <summary>
    /// After NFC normalization, whitespace and punctuation are removed and the rest must equal one
    /// of the listed fillers exactly. For example, "はい、" reduces to はい and is dropped, while
    /// "はい、そうです" is kept.
    /// </summary>
    private static bool IsBackchannelOnly(string text)
    {
        var normalized = string.Concat(text.Normalize(NormalizationForm.FormC)
            .Where(character => !char.IsWhiteSpace(character) && !char.IsPunctuation(character)));
        return normalized is "はい" or "うん" or "ええ" or "あの" or "えー" or "あー"
            or "えーと" or "ええと" or "えっと" or "あのー";
    }

    private static IReadOnlyList<SubtitleCue> Cues(
        TranscriptItem item,
        SubtitleExportSettings settings)
    {
        if (settings.PreservesCueBoundaries)
        {
            // 字幕用の子セッションでは、元の発話行を独立したキューとして保持する。
            // 文字数折り返しやプロポーショナル分割は行わず、編集済みテキストと時刻のみ採用。
            var trimmed = item.EffectiveText.Trim();
            // The start is clamped to at least zero and the end to at least start + 1. For
            // example, an item spanning -200 to -50 ms becomes a cue from 0 to 1 ms.
            var startOnly = Math.Max(0L, item.StartMilliseconds);
            return trimmed.Length == 0
                ? []
                : [new SubtitleCue(
                    startOnly,
                    Math.Max(startOnly + 1L, item.EndMilliseconds),
                    trimmed)];
        }
        if (settings.SplitsTranslationBlocks)
        {
            // Unlike Normalize, this keeps line breaks, because a break before a unit is the
            // strongest split point in TranslationBoundaryStrength.
            var translationText = NormalizeTranslationText(item.EffectiveText);
            return translationText.Length == 0
                ? []
                : TranslationBlockCues(item, translationText, settings);
        }
        // Non-Japanese text without translation splitting becomes one cue per item, with line
        // breaks flattened and the same non-negative, non-empty time range rule.
        if (settings.Language == SubtitleExportLanguage.Other)
        {
            var text = Normalize(item.EffectiveText);
            if (text.Length == 0) return [];
            var start = Math.Max(0L, item.StartMilliseconds);
            return [new SubtitleCue(start, Math.Max(start + 1L, item.EndMilliseconds), text)];
        }

        // Only '。' starts a new sentence range here. For example, the glyphs of はい。そうです give the
        // ranges (0,3) and (3,7), and each range is split into cues independently.
        var glyphs = TrimWhitespace(TimedGlyphs(item));
        if (glyphs.Count == 0) return [];
        return FullStopRanges(glyphs.Select(glyph => glyph.Text).ToArray())
            .SelectMany(range => JapaneseCues(
                item,
                glyphs.GetRange(range.Start, range.End - range.Start),
                settings))
            .ToArray();
    }

    private static IReadOnlyList<SubtitleCue> JapaneseCues(
        TranscriptItem item,
        List<TimedGlyph> glyphs,
        SubtitleExportSettings settings)
    {
        // With the defaults, 20 characters × 2 lines gives at most 40 visible graphemes per cue
        // before the adjustments below.
        var charactersPerLine = Math.Clamp(settings.CharactersPerLine, 1, 100);
        var maximumLineCount = Math.Clamp(settings.MaximumLineCount, 1, 4);
        var maximumVisibleCharacterCount = Math.Max(1, charactersPerLine * maximumLineCount);
        var cues = new List<SubtitleCue>();
        var cursor = 0;
        while (cursor < glyphs.Count)
        {
            // The window runs from the cursor up to the visible-character limit, or to the end of
            // the range if that comes first.
            var upperBound = Math.Min(cursor + maximumVisibleCharacterCount, glyphs.Count);
            var end = PreferredCueEnd(glyphs, cursor, upperBound, maximumVisibleCharacterCount);
            // Moves the end back while the next glyph may not start a line (closing punctuation,
            // small kana, the long mark), but never below one glyph past the cursor.
            if (end < glyphs.Count) { while (end > cursor + 1 && IsProhibitedLineStart(glyphs[end].Text)) end--; }
            end = EndAvoidingLatinSplit(glyphs.Select(value => value.Text).ToArray(), cursor, end, maximumVisibleCharacterCount);
            while (end < glyphs.Count && IsProhibitedLineStart(glyphs[end].Text)) end++;
            // A guard that stops the loop if the chosen end failed to move past the cursor.
            if (end <= cursor) break;
            var source = TrimWhitespace(glyphs.GetRange(cursor, end - cursor));
            if (source.Count > 0)
            {
                var first = source[0];
                var last = source[^1];
                // The cue starts no earlier than the item. It ends at the last glyph's end, capped
                // at the item end, and never sooner than start + 1. For example, item 1000–5000 ms
                // with glyphs from 1200 to 5300 ms gives a cue from 1200 to 5000.
                var start = Math.Max(item.StartMilliseconds, first.StartMilliseconds);
                var cueEnd = Math.Max(start + 1, Math.Min(
                    Math.Max(item.EndMilliseconds, start + 1),
                    last.EndMilliseconds));
                var text = FormattedSubtitleText(
                    WrappedText(source.Select(value => value.Text).ToArray(), charactersPerLine, maximumLineCount),
                    settings.ReplacesJapanesePunctuation);
                // A cue whose text is only a lone 、 or 。 is dropped. This can happen when
                // punctuation is not being replaced.
                if (text.Length > 0 && text != "、" && text != "。")
                    cues.Add(new SubtitleCue(Math.Max(0L, start), cueEnd, text));
            }
            cursor = end;
        }
        // Any cue that ended up with a single visible grapheme is folded into the cue before it.
        return MergeSingleCharacterCues(cues);
    }

    private static IReadOnlyList<SubtitleCue> TranslationBlockCues(
        TranscriptItem item,
        string text,
        SubtitleExportSettings settings)
    {
        // A null target code is normalized as an empty string, which leads to word units. Only the
        // normalized codes ja, ko, zh-hans and zh-hant use per-character units.
        var normalizedLanguage = TranslationLanguageAlias.Normalize(settings.TargetLanguageCode ?? "");
        var isCharacterBased = normalizedLanguage is "ja" or "ko" or "zh-hans" or "zh-hant";
        var units = isCharacterBased
            ? TranslationCharacterUnits(text)
            : TranslationWordUnits(text);
        if (units.Count == 0) return [];

        // The whole item duration is spread linearly over all units. Sentence ranges and later
        // segments take their times from unit positions, not from speech timing.
        var blockStart = Math.Max(0L, item.StartMilliseconds);
        var blockEnd = Math.Max(blockStart, item.EndMilliseconds);
        var blockDuration = blockEnd - blockStart;

        // Each '。'-terminated range gets its interpolated slice. For example, with an item from 0
        // to 10000 ms, 50 units, and a range over units 0–20, the range spans 0 to 4000 ms.
        return FullStopRanges(units.Select(unit => unit.Text).ToArray())
            .SelectMany(range => TranslationSentenceCues(
                units.GetRange(range.Start, range.End - range.Start),
                isCharacterBased,
                TranslationBoundaryTime(blockStart, blockDuration, range.Start, units.Count),
                TranslationBoundaryTime(blockStart, blockDuration, range.End, units.Count)))
            .ToArray();
    }

    private static IReadOnlyList<SubtitleCue> TranslationSentenceCues(
        List<TranslationUnit> units,
        bool isCharacterBased,
        long blockStart,
        long blockEnd)
    {
        // Character text aims for up to 24 units per cue and at least 4. Word text aims for 12 and
        // 2.
        var minimumUnitsPerCue = isCharacterBased ? 4 : 2;
        var preferredMaximumUnitsPerCue = isCharacterBased ? 24 : 12;
        var blockDuration = blockEnd - blockStart;
        // This is the number of units falling in each 800 ms of the block, rounded up and capped
        // at the unit count. It becomes the cue size floor, so a fast block yields fewer, larger
        // cues.
        var fasterNonLatinMaximum = blockDuration > 0
            ? (int)Math.Min(
                units.Count,
                ((800L * units.Count) + blockDuration - 1) / blockDuration)
            : units.Count;
        var maximumUnitsPerCue = Math.Max(
            minimumUnitsPerCue,
            fasterNonLatinMaximum);
        // The preferred cue count is a ceiling division. For example, 60 characters at 24 per cue
        // gives 3 cues.
        var preferredCueCount = (units.Count + preferredMaximumUnitsPerCue - 1)
            / preferredMaximumUnitsPerCue;
        // Caps the cue count so each cue averages at least maximumUnitsPerCue units. For example,
        // 60 characters over 1500 ms gives a floor of 32 units, a limit of 1, and a single cue.
        // The same text over 6000 ms gives a floor of 8 units, a limit of 7, and keeps the
        // preferred 3 cues.
        var speedCueCountLimit = Math.Max(1, units.Count / maximumUnitsPerCue);
        var targetCueCount = preferredCueCount <= speedCueCountLimit
            ? preferredCueCount
            : Math.Max(1, speedCueCountLimit);
        targetCueCount = Math.Clamp(targetCueCount, 1, units.Count);

        // For 60 units in 3 cues with a floor of 8, every segment holds at least 8 units. The
        // ideal size is the larger of 24 and the even share of 20, so 24.
        var minimumUnitsPerSegment = Math.Min(maximumUnitsPerCue, units.Count / targetCueCount);
        var idealUnitsPerCue = Math.Max(
            preferredMaximumUnitsPerCue,
            (units.Count + targetCueCount - 1) / targetCueCount);

        var segments = new List<TranslationSegment>(targetCueCount);
        var cursor = 0;
        for (var index = 0; index < targetCueCount; index++)
        {
            var remainingCueCount = targetCueCount - index;
            // The last segment always takes every remaining unit, so the segments cover the range
            // without gaps.
            if (remainingCueCount == 1)
            {
                segments.Add(new TranslationSegment(cursor, units.Count));
                break;
            }

            var remainingUnits = units.Count - cursor;
            // Each segment must be long enough that the remaining cues need no more than the ideal
            // size each. For the 60-unit example, the first segment must hold at least 60 − 2×24 =
            // 12 units.
            var minimumEnd = Math.Max(
                minimumUnitsPerSegment,
                remainingUnits - ((remainingCueCount - 1) * idealUnitsPerCue));
            // Each segment must also leave at least the minimum for each later cue, and is never
            // longer than the ideal. In the example it is at most 24, and its even-share target is
            // 20.
            var maximumEnd = Math.Min(
                idealUnitsPerCue,
                remainingUnits - ((remainingCueCount - 1) * minimumUnitsPerSegment));
            var idealEnd = Math.Clamp(
                (remainingUnits + remainingCueCount - 1) / remainingCueCount,
                minimumEnd,
                maximumEnd);
            var minimumAbsoluteEnd = cursor + minimumEnd;
            var maximumAbsoluteEnd = cursor + maximumEnd;
            var idealAbsoluteEnd = cursor + idealEnd;
            // The boundary is chosen among absolute ends 12–24, preferring the strongest break and
            // then the one nearest 20. Later segments repeat this on the remaining units.
            var end = PreferredTranslationBoundary(
                units,
                minimumAbsoluteEnd,
                maximumAbsoluteEnd,
                idealAbsoluteEnd);
            segments.Add(new TranslationSegment(cursor, end));
            cursor = end;
        }

        var cues = new List<SubtitleCue>(segments.Count);
        foreach (var segment in segments)
        {
            // Times are interpolated again inside the sentence's own time slice, by unit index.
            var start = TranslationBoundaryTime(blockStart, blockDuration, segment.Start, units.Count);
            var end = TranslationBoundaryTime(blockStart, blockDuration, segment.End, units.Count);
            var visibleText = WrappedTranslationText(
                units,
                segment,
                isCharacterBased,
                preferredMaximumUnitsPerCue);
            // Segments whose joined text trims to nothing produce no cue.
            if (visibleText.Length > 0)
                cues.Add(new SubtitleCue(start, end, visibleText));
        }
        return cues;
    }

    private static int DivideCeiling(int value, int divisor) =>
        (value + divisor - 1) / divisor;

    /// <summary>
    /// Scans every end from minimumEnd to maximumEnd. A stronger boundary always wins; among equal
    /// strengths the end closest to idealEnd wins, and on equal distance the earlier end is kept.
    /// If the range is empty, idealEnd is returned unchanged.
    /// </summary>
    private static int PreferredTranslationBoundary(
        IReadOnlyList<TranslationUnit> units,
        int minimumEnd,
        int maximumEnd,
        int idealEnd)
    {
        var selectedEnd = idealEnd;
        var selectedStrength = -1;
        var selectedDistance = int.MaxValue;
        for (var end = minimumEnd; end <= maximumEnd; end++)
        {
            var strength = TranslationBoundaryStrength(units, end);
            var distance = Math.Abs(end - idealEnd);
            if (strength > selectedStrength
                || strength == selectedStrength && distance < selectedDistance)
            {
                selectedEnd = end;
                selectedStrength = strength;
                selectedDistance = distance;
            }
        }
        return selectedEnd;
    }

    /// <summary>
    /// Each non-whitespace grapheme becomes a unit. A whitespace run before it becomes its flags,
    /// and any '\n' or '\r' in that run marks a line break. Trailing whitespace produces no unit.
    /// </summary>
    private static List<TranslationUnit> TranslationCharacterUnits(string text)
    {
        var units = new List<TranslationUnit>();
        var pendingSpace = false;
        var pendingNewline = false;
        foreach (var glyph in Graphemes(text))
        {
            if (IsWhitespace(glyph))
            {
                pendingSpace = true;
                pendingNewline |= glyph.Contains('\n', StringComparison.Ordinal)
                    || glyph.Contains('\r', StringComparison.Ordinal);
            }
            else
            {
                units.Add(new TranslationUnit(glyph, pendingSpace, pendingNewline));
                pendingSpace = false;
                pendingNewline = false;
            }
        }
        return units;
    }

    /// <summary>
    /// Splits text into words at whitespace. The flags seen before a word's first glyph are stored
    /// on that word.
    /// </summary>
    private static List<TranslationUnit> TranslationWordUnits(string text)
    {
        var units = new List<TranslationUnit>();
        var builder = new StringBuilder();
        var pendingSpace = false;
        var pendingNewline = false;
        var pendingUnitSpace = false;
        var pendingUnitNewline = false;
        foreach (var glyph in Graphemes(text))
        {
            if (IsWhitespace(glyph))
            {
                if (builder.Length > 0)
                {
                    units.Add(new TranslationUnit(
                        builder.ToString(),
                        pendingUnitSpace,
                        pendingUnitNewline));
                    builder.Clear();
                }
                pendingSpace = true;
                pendingNewline |= glyph.Contains('\n', StringComparison.Ordinal)
                    || glyph.Contains('\r', StringComparison.Ordinal);
            }
            else
            {
                // A word is also cut after a stretch containing '。' unless the next glyph is
                // closing punctuation. For example, "Hi。Ok" becomes the units Hi。 and Ok, so
                // FullStopRanges can split the sentence there.
                if (builder.ToString().Contains('。')
                    && !glyph.All(character => "。！？!?」』】〕）)]".Contains(character)))
                {
                    units.Add(new TranslationUnit(builder.ToString(), pendingUnitSpace, pendingUnitNewline));
                    builder.Clear();
                }
                // Flags are captured only when a new word starts. A word cut at '。' therefore
                // carries no space flag into its continuation.
                if (builder.Length is 0)
                {
                    pendingUnitSpace = pendingSpace;
                    pendingUnitNewline = pendingNewline;
                    pendingSpace = false;
                    pendingNewline = false;
                }
                builder.Append(glyph);
            }
        }
        if (builder.Length > 0)
            units.Add(new TranslationUnit(builder.ToString(), pendingUnitSpace, pendingUnitNewline));
        return units;
    }

    /// <summary>
    /// Ranks a break before index end. A line break before the next unit scores 4, sentence
    /// punctuation ending the previous unit scores 3, and clause punctuation scores 2. Whitespace
    /// before the next unit scores 1, and anything else, or an end out of range, scores 0. At the
    /// final end only the punctuation checks can apply.
    /// </summary>
    private static int TranslationBoundaryStrength(
        IReadOnlyList<TranslationUnit> units,
        int end)
    {
        if (end <= 0 || end > units.Count) return 0;
        if (end < units.Count && units[end].HasNewlineBefore) return 4;
        var last = units[end - 1].Text;
        if (last.EndsWith('。') || last.EndsWith('！') || last.EndsWith('？')
            || last.EndsWith('.') || last.EndsWith('!') || last.EndsWith('?')) return 3;
        if (last.EndsWith('、') || last.EndsWith('，') || last.EndsWith(',')
            || last.EndsWith('；') || last.EndsWith(';') || last.EndsWith('：')
            || last.EndsWith(':'))
            return 2;
        return end < units.Count && units[end].HasSpaceBefore ? 1 : 0;
    }

    /// <summary>
    /// Linear interpolation with integer division, rounding down. For example, start 1000, duration
    /// 9000, and 5 of 12 units consumed give 1000 + 45000/12 = 4750.
    /// </summary>
    private static long TranslationBoundaryTime(
        long start,
        long duration,
        int consumedUnits,
        int totalUnits) =>
        start + ((duration * consumedUnits) / Math.Max(1, totalUnits));

    private static string WrappedTranslationText(
        IReadOnlyList<TranslationUnit> units,
        TranslationSegment segment,
        bool isCharacterBased,
        int maximumUnits)
    {
        // A segment of up to half the preferred maximum units stays on one line. That is 12
        // characters or 6 words.
        var minimumForTwoLines = Math.Max(1, maximumUnits / 2);
        if (segment.UnitCount <= minimumForTwoLines)
            return TranslationSegmentText(units, segment.Start, segment.End, isCharacterBased);

        // Longer segments get exactly one break, searched within max(2, count/4) units of the
        // middle. For example, 20 units starting at 0 are searched at ends 5–15 around 10, using
        // the same strength-then-distance rule as PreferredTranslationBoundary.
        var idealBreakIndex = segment.Start + (segment.UnitCount / 2);
        var start = Math.Max(
            segment.Start + 1,
            idealBreakIndex - Math.Max(2, segment.UnitCount / 4));
        var end = Math.Min(
            segment.End - 1,
            idealBreakIndex + Math.Max(2, segment.UnitCount / 4));
        var selected = idealBreakIndex;
        var selectedStrength = -1;
        var selectedDistance = int.MaxValue;
        for (var candidate = start; candidate <= end; candidate++)
        {
            var strength = TranslationBoundaryStrength(units, candidate);
            var distance = Math.Abs(candidate - idealBreakIndex);
            if (strength > selectedStrength
                || strength == selectedStrength && distance < selectedDistance)
            {
                selected = candidate;
                selectedStrength = strength;
                selectedDistance = distance;
            }
        }
        return TranslationSegmentText(units, segment.Start, selected, isCharacterBased)
            + "\n"
            + TranslationSegmentText(units, selected, segment.End, isCharacterBased);
    }

    /// <summary>
    /// Word units are always joined with single spaces. Character units get a space only where the
    /// source had whitespace, and a recorded line break also becomes a space.
    /// </summary>
    private static string TranslationSegmentText(
        IReadOnlyList<TranslationUnit> units,
        int start,
        int end,
        bool isCharacterBased)
    {
        var builder = new StringBuilder();
        for (var index = start; index < end; index++)
        {
            if (index > start && (units[index].HasSpaceBefore || !isCharacterBased))
                builder.Append(' ');
            builder.Append(units[index].Text);
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// A range closes after any unit containing '。' and absorbs the following units made only of
    /// closing punctuation. Any tail without '。' becomes a final range. Empty input gives no
    /// ranges.
    /// </summary>
    private static IReadOnlyList<(int Start, int End)> FullStopRanges(IReadOnlyList<string> units)
    {
        var ranges = new List<(int Start, int End)>();
        var start = 0;
        for (var cursor = 0; cursor < units.Count;)
        {
            if (!units[cursor].Contains('。'))
            {
                cursor++;
                continue;
            }
            cursor++;
            while (cursor < units.Count && units[cursor].Length > 0 && units[cursor].All(character => "。！？!?」』】〕）)]".Contains(character))) cursor++;
            ranges.Add((start, cursor));
            start = cursor;
        }
        if (start < units.Count) ranges.Add((start, units.Count));
        return ranges;
    }

    /// <summary>
    /// A cue with exactly one visible grapheme is appended to the previous cue's text with no
    /// separator, and the end time is extended. For example, そうです (0–1000 ms) followed by ね
    /// (1000–1200 ms) becomes そうですね (0–1200 ms). A single-grapheme first cue is kept as is.
    /// </summary>
    private static IReadOnlyList<SubtitleCue> MergeSingleCharacterCues(
        IReadOnlyList<SubtitleCue> cues)
    {
        var merged = new List<SubtitleCue>();
        foreach (var cue in cues)
        {
            if (Graphemes(cue.Text).Count(value => !IsWhitespace(value)) != 1 || merged.Count == 0)
            {
                merged.Add(cue);
                continue;
            }
            var previous = merged[^1];
            merged[^1] = new SubtitleCue(
                previous.StartMilliseconds,
                Math.Max(previous.EndMilliseconds, cue.EndMilliseconds),
                previous.Text + cue.Text);
        }
        return merged;
    }

    private static List<TimedGlyph> TimedGlyphs(TranscriptItem item)
    {
        var tokens = SourceTimedGlyphs(item);
        var edit = item.Edit;
        // Stored edit spans are used only when the edit's text still equals the effective text.
        // Otherwise the spans are rebuilt by aligning the effective text against the item.
        var spans = edit?.Spans is { Count: > 0 } && edit.Text == item.EffectiveText
            ? edit.Spans
            : TranscriptEditAligner.Align(item, item.EffectiveText).Spans;
        var output = new List<TimedGlyph>();
        foreach (var span in spans)
        {
            // Line breaks become spaces so that span graphemes line up with the flattened
            // effective text.
            var chars = Graphemes(NormalizeNewlines(span.Text));
            if (chars.Count is 0) continue;
            if (span.Kind == TranscriptEditSpanKind.Original
                && span.SourceCharacterStartIndex is { } sourceStart
                && span.SourceCharacterEndIndex is { } sourceEnd
                && sourceStart >= 0 && sourceEnd <= tokens.Count && sourceStart < sourceEnd)
            {
                // Use source glyph timing only for a span declared unchanged;
                // other spans fall back to proportional timing of the edited text.
                var source = tokens.GetRange(sourceStart, sourceEnd - sourceStart);
                // Recognizer timing is reused only when the span's graphemes match the source
                // glyphs exactly. Otherwise the span's own time range is spread evenly.
                if (source.Select(value => value.Text).SequenceEqual(chars)) { output.AddRange(source); continue; }
            }
            output.AddRange(ProportionalGlyphs(chars, span.StartMilliseconds, span.EndMilliseconds, item));
        }
        // If the assembled glyphs do not spell the flattened effective text exactly, everything is
        // discarded and the item's whole duration is spread evenly. Either way, callers get one
        // glyph per rendered grapheme.
        var renderedCharacters = Graphemes(NormalizeNewlines(item.EffectiveText));
        return output.Select(value => value.Text).SequenceEqual(renderedCharacters)
            ? output
            : ProportionalGlyphs(renderedCharacters, item.StartMilliseconds, item.EndMilliseconds, item);
    }

    private static List<TimedGlyph> SourceTimedGlyphs(TranscriptItem item)
    {
        var tokens = item.Acp?.Tokens;
        if (tokens is not { Count: > 0 }) return [];
        // Filled from the back, so each entry holds the start time of the nearest later token that
        // has one, or null if none does.
        long?[] finalTimes = new long?[tokens.Count];
        long? next = null;
        for (var index = tokens.Count - 1; index >= 0; index--)
        {
            finalTimes[index] = next;
            if (tokens[index].StartMilliseconds is { } start) next = start;
        }
        var output = new List<TimedGlyph>();
        var previous = item.StartMilliseconds;
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            // Full-width and ASCII underscores in the written form are turned into spaces before
            // splitting into graphemes.
            var glyphs = Graphemes(NormalizeNewlines(token.Written)
                .Replace('＿', ' ').Replace('_', ' '));
            if (glyphs.Count is 0) continue;
            // A missing start falls back to the previous token's later bound, and a missing end
            // falls back to the next known start, or else the token's own start. For example,
            // tokens timed 100–300, untimed, and 500–… give the middle token 300–500.
            var start = token.StartMilliseconds ?? previous;
            var end = token.EndMilliseconds ?? finalTimes[index] ?? start;
            output.AddRange(ProportionalGlyphs(glyphs, start, end, item));
            previous = Math.Max(start, end);
        }
        return output;
    }

    /// <summary>
    /// Clamps the range into the item's span, then gives each grapheme an equal integer slice that
    /// tiles the range without gaps. For example, three graphemes over 1000–1300 ms get 1000–1100,
    /// 1100–1200 and 1200–1300. An end before the start collapses every slice to zero length.
    /// </summary>
    private static List<TimedGlyph> ProportionalGlyphs(
        IReadOnlyList<string> characters,
        long startMilliseconds,
        long endMilliseconds,
        TranscriptItem item)
    {
        if (characters.Count is 0) return [];
        var itemEnd = Math.Max(item.StartMilliseconds, item.EndMilliseconds);
        var start = Math.Min(Math.Max(startMilliseconds, item.StartMilliseconds), itemEnd);
        var end = Math.Min(Math.Max(endMilliseconds, start), itemEnd);
        var duration = end - start;
        return characters.Select((character, index) => new TimedGlyph(
            character,
            start + (duration * index / characters.Count),
            start + (duration * (index + 1) / characters.Count))).ToList();
    }

    private static int PreferredCueEnd(
        IReadOnlyList<TimedGlyph> glyphs,
        int start,
        int upperBound,
        int maximumLatinLength)
    {
        var characters = glyphs.Select(value => value.Text).ToArray();
        // The first sentence end in the window wins, except a period closing Dr., Mr. or Ms. The
        // end then absorbs any following stops or closing brackets, even past upperBound.
        for (var index = start; index < upperBound; index++)
        {
            if (!IsSentenceBoundary(glyphs, index, start)) continue;
            var end = index + 1;
            while (end < glyphs.Count && "。！？.!?」』】〕）)]".Contains(glyphs[end].Text, StringComparison.Ordinal)) end++;
            return end;
        }
        // When the window already reaches the last glyph, the rest of the sentence becomes one
        // cue.
        if (upperBound >= glyphs.Count) return upperBound;
        // Otherwise it searches back from upperBound for whitespace or a comma-like mark, going no
        // lower than 3/5 of the window, and skips breaks inside a protected Latin phrase. For a
        // 40-glyph window from 0, ends 40 down to 25 are tried.
        var minimum = start + Math.Max(1, (upperBound - start) * 3 / 5);
        for (var index = upperBound - 1; index >= minimum; index--)
        {
            if (!IsWeakBoundary(glyphs[index].Text)) continue;
            var end = index + 1;
            if (SplitsProtectedLatinPhrase(characters, end, maximumLatinLength)) continue;
            return end;
        }
        // As a last resort, every Latin-safe end from just past that floor up to a quarter-window
        // beyond upperBound is scored by LineBreakScore against upperBound. The lowest score wins,
        // with upperBound used if none qualify.
        var minimumTarget = Math.Max(2, (upperBound - start) / 4);
        var maximum = Math.Min(glyphs.Count, upperBound + minimumTarget);
        var minimumEnd = Math.Min(minimum + 1, maximum);
        return Enumerable.Range(minimumEnd, maximum - minimumEnd + 1)
            .Where(end => !SplitsProtectedLatinPhrase(characters, end, maximumLatinLength))
            .DefaultIfEmpty(upperBound)
            .MinBy(end => LineBreakScore(characters, end, upperBound));
    }

    private static string WrappedText(
        IReadOnlyList<string> source,
        int charactersPerLine,
        int maximumLineCount)
    {
        var characters = TrimWhitespace(source);
        if (characters.Count is 0) return "";
        // The line count is the grapheme count divided by the line width, rounded up and capped at
        // the maximum. For example, 30 graphemes at 20 per line give 2 lines.
        var lineCount = Math.Min(
            maximumLineCount,
            Math.Max(1, (int)Math.Ceiling(characters.Count / (double)charactersPerLine)));
        if (lineCount <= 1) return string.Concat(characters);
        var lines = new List<string>();
        var cursor = 0;
        for (var line = 0; line < lineCount; line++)
        {
            var remainingLineCount = lineCount - line;
            if (remainingLineCount == 1)
            {
                var final = string.Concat(TrimWhitespace(characters.Skip(cursor).ToArray()));
                if (final.Length > 0) lines.Add(final);
                break;
            }
            var remainingCharacterCount = characters.Count - cursor;
            // Each line aims at an even share of what remains. It must leave no more than one full
            // line per later line, and at least one grapheme for each. For 30 graphemes in 2
            // lines, the first line ends between 10 and 20, aiming at 15.
            var targetLength = (int)Math.Ceiling(remainingCharacterCount / (double)remainingLineCount);
            var minimumEnd = Math.Max(
                cursor + 1,
                characters.Count - (charactersPerLine * (remainingLineCount - 1)));
            var maximumEnd = Math.Min(
                cursor + charactersPerLine,
                characters.Count - (remainingLineCount - 1));
            var target = Math.Min(Math.Max(cursor + targetLength, minimumEnd), maximumEnd);
            // The final line takes all remaining graphemes without a length check, so text over
            // the cue limit all lands on the last line.
            var end = PreferredLineEnd(
                characters,
                cursor,
                minimumEnd,
                maximumEnd,
                target,
                remainingLineCount - 1,
                charactersPerLine);
            var segment = string.Concat(TrimWhitespace(characters.Skip(cursor).Take(end - cursor).ToArray()));
            if (segment.Length > 0) lines.Add(segment);
            cursor = end;
            while (cursor < characters.Count && IsWhitespace(characters[cursor])) cursor++;
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Picks a line end near targetEnd. The window is widened by max(2, a third of the target
    /// distance) on each side, but always leaves at least one grapheme for each later line. The
    /// lowest LineBreakScore among Latin-safe ends wins, and the earliest end wins a tie.
    /// </summary>
    private static int PreferredLineEnd(
        IReadOnlyList<string> characters,
        int cursor,
        int minimumEnd,
        int maximumEnd,
        int targetEnd,
        int remainingLineCount,
        int maximumLatinLength)
    {
        if (characters.Count == 0) return 0;
        // When the limits cross, the target itself is used, shifted only as far as needed to avoid
        // splitting a Latin phrase.
        if (minimumEnd > maximumEnd) return EndAvoidingLatinSplit(
            characters,
            cursor,
            Math.Min(Math.Max(targetEnd, cursor + 1), characters.Count),
            maximumLatinLength);

        minimumEnd = Math.Min(Math.Max(minimumEnd, 1), characters.Count);
        maximumEnd = Math.Min(Math.Max(maximumEnd, minimumEnd), characters.Count);
        var searchOffset = Math.Max(2, (targetEnd - cursor) / 3);
        var searchStart = Math.Max(cursor + 1, minimumEnd - searchOffset);
        var searchEnd = Math.Min(characters.Count - remainingLineCount, maximumEnd + searchOffset);
        if (searchStart <= searchEnd)
        {
            var latinSafeEnds = Enumerable.Range(searchStart, searchEnd - searchStart + 1)
                .Where(end => !SplitsProtectedLatinPhrase(
                    characters,
                    end,
                    maximumLatinLength))
                .ToArray();
            if (latinSafeEnds.Length > 0)
            {
                return latinSafeEnds.MinBy(end => LineBreakScore(characters, end, targetEnd));
            }
        }

        // If every candidate in the window splits a Latin phrase, it first looks for an earlier
        // safe end and then a later one. Only after both fail does it fall back to the target.
        for (var end = minimumEnd - 1; end >= cursor + 1; end--)
        {
            if (!SplitsProtectedLatinPhrase(characters, end, maximumLatinLength)) return end;
        }
        for (var end = maximumEnd + 1; end <= characters.Count; end++)
        {
            if (!SplitsProtectedLatinPhrase(characters, end, maximumLatinLength)) return end;
        }
        return targetEnd;
    }

    /// <summary>
    /// Lower is better. Each grapheme away from the target costs 10, and leaving a forbidden line
    /// starter next costs 1000. Only the first applicable bonus counts: before whitespace 12, after
    /// whitespace 8, after a sentence end 6, or after a comma-like mark 4. For example, an end 2
    /// graphemes from the target and just after 、 scores 20 − 4 = 16 before the Japanese
    /// adjustment.
    /// </summary>
    private static int LineBreakScore(IReadOnlyList<string> characters, int end, int target)
    {
        var score = Math.Abs(end - target) * 10;
        if (end < characters.Count && IsProhibitedLineStart(characters[end])) score += 1000;
        var previous = characters[end - 1];
        if (end < characters.Count && IsWhitespace(characters[end])) score -= 12;
        else if (IsWhitespace(previous)) score -= 8;
        else if (IsSentenceEnd(previous)) score -= 6;
        else if (IsWeakBoundary(previous)) score -= 4;

        return score + JapaneseBoundaryScore(characters, end);
    }

    private static int JapaneseBoundaryScore(
        IReadOnlyList<string> characters,
        int end)
    {
        // Scores a break between two graphemes. Breaking before 東京に's に costs +700 for the
        // dependent particle and −8 for a kanji-to-hiragana change, 692 in all. Breaking right
        // after に before a kanji gives −55 − 8 = −63.
        if (end <= 0 || end >= characters.Count) return 0;
        var score = 0;
        var previousParticle = MatchingTokenBefore(characters, end, ParticleTokens);
        var previousAuxiliary = MatchingTokenBefore(characters, end, AuxiliaryTokens);
        var nextDependent = MatchingTokenAfter(characters, end, DependentTokens);
        var previousPrefix = MatchingTokenBefore(characters, end, PrefixTokens);

        if (nextDependent is not null) score += 700;
        if (previousPrefix is not null) score += 700;
        if (previousParticle is not null) score -= 55;
        else if (previousAuxiliary is not null) score -= 35;

        var previousClass = JapaneseScriptClass(characters[end - 1]);
        var nextClass = JapaneseScriptClass(characters[end]);
        if (previousClass != 0 && nextClass != 0)
            score += previousClass == nextClass ? 18 : -8;
        return score;
    }

    /// <summary>
    /// Returns the longest set member, by grapheme count, that ends exactly at end, or null when
    /// none does.
    /// </summary>
    private static string? MatchingTokenBefore(
        IReadOnlyList<string> characters,
        int end,
        HashSet<string> tokens) =>
        tokens.Where(token => EndsWithToken(characters, end, token))
            .MaxBy(token => Graphemes(token).Count);

    /// <summary>
    /// Returns the longest set member, by grapheme count, that starts exactly at start, or null
    /// when none does.
    /// </summary>
    private static string? MatchingTokenAfter(
        IReadOnlyList<string> characters,
        int start,
        HashSet<string> tokens) =>
        tokens.Where(token => StartsWithToken(characters, start, token))
            .MaxBy(token => Graphemes(token).Count);

    private static bool EndsWithToken(
        IReadOnlyList<string> characters,
        int end,
        string token)
    {
        // Compares the token's graphemes with the graphemes just before end. A token longer than
        // the prefix never matches.
        var tokenCharacters = Graphemes(token);
        return tokenCharacters.Count <= end
            && characters.Skip(end - tokenCharacters.Count).Take(tokenCharacters.Count)
                .SequenceEqual(tokenCharacters);
    }

    private static bool StartsWithToken(
        IReadOnlyList<string> characters,
        int start,
        string token)
    {
        // Compares the token's graphemes with the graphemes starting at start. A token running
        // past the end never matches.
        var tokenCharacters = Graphemes(token);
        return start + tokenCharacters.Count <= characters.Count
            && characters.Skip(start).Take(tokenCharacters.Count)
                .SequenceEqual(tokenCharacters);
    }

    /// <summary>0: neutral/punctuation, 1: hiragana, 2: katakana, 3: CJK ideographs.</summary>
    private static int JapaneseScriptClass(string glyph)
    {
        // Only the grapheme's first code point decides its class, and an empty grapheme is
        // neutral. The katakana class also covers the phonetic-extension block, and the ideograph
        // class covers Extension A and the main unified block.
        if (!Rune.TryGetRuneAt(glyph, 0, out var rune)) return 0;
        var value = rune.Value;
        if (value is >= 0x3040 and <= 0x309f) return 1;
        if (value is >= 0x30a0 and <= 0x30ff or >= 0x31f0 and <= 0x31ff) return 2;
        if (value is >= 0x3400 and <= 0x4dbf or >= 0x4e00 and <= 0x9fff) return 3;
        return 0;
    }

    /// <summary>
    /// Keeps proposedEnd unless it splits a protected Latin phrase. Otherwise it returns the
    /// nearest safe end below it (down to start + 1), or failing that above it. If nothing is safe,
    /// proposedEnd stands.
    /// </summary>
    private static int EndAvoidingLatinSplit(
        IReadOnlyList<string> characters,
        int start,
        int proposedEnd,
        int maximumLength)
    {
        if (!SplitsProtectedLatinPhrase(characters, proposedEnd, maximumLength)) return proposedEnd;
        for (var end = proposedEnd - 1; end >= start + 1; end--)
            if (!SplitsProtectedLatinPhrase(characters, end, maximumLength)) return end;
        for (var end = proposedEnd + 1; end <= characters.Count; end++)
            if (!SplitsProtectedLatinPhrase(characters, end, maximumLength)) return end;
        return proposedEnd;
    }

    /// <summary>
    /// True when the end falls inside a Latin word. It is also true when the end sits between two
    /// Latin words whose whole run of words and spaces fits within maximumLength graphemes. For
    /// example, "Hello world" (11) stays together in a 40-grapheme cue, while a run longer than the
    /// limit may break at its spaces.
    /// </summary>
    private static bool SplitsProtectedLatinPhrase(
        IReadOnlyList<string> characters,
        int end,
        int maximumLength)
    {
        if (SplitsLatinWord(characters, end)) return true;
        if (end <= 0 || end >= characters.Count) return false;

        var previous = end - 1;
        while (previous >= 0 && IsWhitespace(characters[previous])) previous--;
        var next = end;
        while (next < characters.Count && IsWhitespace(characters[next])) next++;
        if (previous < 0 || next >= characters.Count
            || !IsLatinWordComponent(characters[previous])
            || !IsLatinWordComponent(characters[next]))
        {
            return false;
        }

        var phraseStart = previous;
        while (phraseStart > 0
               && (IsWhitespace(characters[phraseStart - 1])
                   || IsLatinWordComponent(characters[phraseStart - 1])))
        {
            phraseStart--;
        }
        while (phraseStart < characters.Count && IsWhitespace(characters[phraseStart])) phraseStart++;

        var phraseEnd = next + 1;
        while (phraseEnd < characters.Count
               && (IsWhitespace(characters[phraseEnd])
                   || IsLatinWordComponent(characters[phraseEnd])))
        {
            phraseEnd++;
        }
        while (phraseEnd > phraseStart && IsWhitespace(characters[phraseEnd - 1])) phraseEnd--;
        return phraseEnd - phraseStart <= Math.Max(1, maximumLength);
    }

    private static bool SplitsLatinWord(IReadOnlyList<string> characters, int end) =>
        end > 0 && end < characters.Count
        && IsLatinWordComponent(characters[end - 1])
        && IsLatinWordComponent(characters[end]);

    /// <summary>
    /// Apostrophes and hyphens count as word parts. Any other grapheme qualifies only if every code
    /// point is an ASCII letter or digit, in the Latin-1 to Latin Extended-B range, a combining
    /// diacritic, Latin Extended Additional, or a full-width digit or letter. An empty grapheme
    /// does not qualify.
    /// </summary>
    private static bool IsLatinWordComponent(string glyph)
    {
        if (glyph is "'" or "’" or "-") return true;

        var hasLetterOrDigit = false;
        foreach (var rune in glyph.EnumerateRunes())
        {
            hasLetterOrDigit = true;
            var value = rune.Value;
            if ((value is >= 'A' and <= 'Z') || (value is >= 'a' and <= 'z')
                || (value is >= '0' and <= '9')
                || (value is >= 0xc0 and <= 0x024f)
                || (value is >= 0x0300 and <= 0x036f)
                || (value is >= 0x1e00 and <= 0x1eff)
                || (value is >= 0xff10 and <= 0xff19)
                || (value is >= 0xff21 and <= 0xff3a)
                || (value is >= 0xff41 and <= 0xff5a))
            {
                continue;
            }
            return false;
        }
        return hasLetterOrDigit;
    }

    private static string FormattedSubtitleText(
        string text,
        bool replacingJapanesePunctuation)
    {
        // With replacement on, 、 becomes a space and 。 is removed. Each line is then trimmed,
        // stripped of leading 、 or 。, and dropped if empty. For example, "そうです。\n、はい" without
        // replacement becomes "そうです。\nはい".
        var output = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (replacingJapanesePunctuation)
            output = output.Replace('、', ' ').Replace("。", "", StringComparison.Ordinal);

        var lines = new List<string>();
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            while (line.StartsWith('、') || line.StartsWith('。'))
                line = line[1..].TrimStart();
            if (line.Length > 0) lines.Add(line);
        }
        return string.Join('\n', lines);
    }

    private static bool IsSentenceBoundary(
        IReadOnlyList<TimedGlyph> glyphs,
        int index,
        int cueStart)
    {
        var current = glyphs[index].Text;
        if (!IsSentenceEnd(current)) return false;
        if (current != ".") return true;

        // For a period, it collects the word back to the previous whitespace or the cue start, so
        // that common honorific abbreviations do not end a cue.
        var wordStart = index;
        while (wordStart > cueStart && !IsWhitespace(glyphs[wordStart - 1].Text)) wordStart--;
        var recentWord = string.Concat(
            glyphs.Skip(wordStart)
                .Take(index - wordStart + 1)
                .Select(value => value.Text));
        return recentWord is not ("Dr." or "Mr." or "Ms.");
    }

    private static bool IsSentenceEnd(string value) => "。！？.!?".Contains(value, StringComparison.Ordinal);

    private static bool IsWeakBoundary(string value) =>
        IsWhitespace(value) || "、，,；;：:".Contains(value, StringComparison.Ordinal);

    /// <summary>
    /// Closing brackets and punctuation, small kana, the long-vowel mark, iteration marks and
    /// voicing marks may not begin a line or cue.
    /// </summary>
    private static bool IsProhibitedLineStart(string value) =>
        "、。，．！？!?）」』】〕）],.ぁぃぅぇぉっゃゅょゎァィゥェォッャュョヮヵヶー々ゝゞヽヾ゛゜"
            .Contains(value, StringComparison.Ordinal);

    /// <summary>
    /// Null, empty, and all-whitespace graphemes all count as whitespace.
    /// </summary>
    private static bool IsWhitespace(string value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Returns a new list without leading and trailing whitespace glyphs. An all-whitespace input
    /// gives an empty list.
    /// </summary>
    private static List<TimedGlyph> TrimWhitespace(IReadOnlyList<TimedGlyph> values)
    {
        var start = 0;
        while (start < values.Count && IsWhitespace(values[start].Text)) start++;
        var end = values.Count - 1;
        while (end >= start && IsWhitespace(values[end].Text)) end--;
        return start <= end ? values.Skip(start).Take(end - start + 1).ToList() : [];
    }

    /// <summary>
    /// The string version of the trim above, used for line wrapping and the final-line text.
    /// </summary>
    private static List<string> TrimWhitespace(IReadOnlyList<string> values)
    {
        var start = 0;
        while (start < values.Count && IsWhitespace(values[start])) start++;
        var end = values.Count - 1;
        while (end >= start && IsWhitespace(values[end])) end--;
        return start <= end ? values.Skip(start).Take(end - start + 1).ToList() : [];
    }

    /// <summary>
    /// Splits text into text elements, so surrogate pairs and combining sequences stay together.
    /// Every count in this class, including characters per line, is in these units.
    /// </summary>
    private static List<string> Graphemes(string text)
    {
        var output = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) output.Add(enumerator.GetTextElement());
        return output;
    }

    /// <summary>
    /// Converts CRLF, CR and LF alike into single spaces.
    /// </summary>
    private static string NormalizeNewlines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\n', ' ');
    private static string NormalizeTranslationText(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    private static string Normalize(string text) => NormalizeNewlines(text).Trim();

    /// <summary>
    /// Every field is quoted and embedded quotes are doubled. For example, He said "hi" becomes "He
    /// said ""hi""".
    /// </summary>
    private static string CsvField(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Negative offsets print as 00:00:00. The hh format prints only the hours part of the
    /// TimeSpan, 0–23.
    /// </summary>
    private static string Timeline(long milliseconds) => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds))
        .ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    private static string SrtTime(long milliseconds) => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds))
        .ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses total hours without padding, so long media keeps its full hour count. For example,
    /// 3725004 ms gives 1:02:05.004.
    /// </summary>
    private static string SbvTime(long milliseconds)
    {
        var value = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";
    }
    private static SubtitleExportSettings DefaultSettings() =>
        new(SubtitleExportLanguage.Japanese,
            20,
            2,
            true,
            null,
            false,
            false,
            true);
}
