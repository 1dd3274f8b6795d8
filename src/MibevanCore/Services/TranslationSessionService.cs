/*
 * Builds formal translation sessions from a source session's transcripts and keeps earlier
 * translated blocks when they still match. OrderedSource sets the single order that the other
 * steps use. CreateFormalSegments turns that order into request segments, CreateReusableBlocks
 * offers earlier translated blocks by their reuse token, and CanSkipFormalRequest decides whether
 * a stored completed translation still matches the source fingerprint and segmentation version.
 * After a response arrives, BuildTranslationSession runs ValidateBlocks against the same ordering.
 * It then matches each new block to an old transcript through a string block identity, so ids,
 * edits and confirmations carry over. WouldReplaceEditedBlocks uses that identity to report edited
 * blocks that a response would drop.
 */
using System.Text;

using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

/// <summary>翻訳版Sessionの再利用可能な翻訳ブロックを作成および適用する。</summary>
public static class TranslationSessionService
{
    /// <summary>
    /// Stamped into every built translation's metadata and required by CanSkipFormalRequest, so a
    /// stored translation made under any other value is always requested again.
    /// </summary>
    public const int CurrentBlockSegmentationVersion = 3;

    /// <summary>
    /// Copies the session's identity, timing, runs and transcripts, with the role forced to Source.
    /// Recording file paths, waveforms and segments are blanked, and runs lose their recording ids.
    /// Each transcript's Text takes its EffectiveText, and Edit is not set in the copy.
    /// </summary>
    public static MibevanSession CreateSourceSnapshot(MibevanSession source) => new()
    {
        SchemaVersion = source.SchemaVersion,
        Id = source.Id,
        OwnerAccountID = source.OwnerAccountID,
        Title = source.Title,
        SessionRole = MibevanSessionRole.Source,
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt,
        DurationMilliseconds = source.DurationMilliseconds,
        Recordings = [.. source.Recordings.Select(recording => new AudioRecording
        {
            Id = recording.Id,
            RecognitionRunID = recording.RecognitionRunID,
            InputID = recording.InputID,
            RecognitionStartedAt = recording.RecognitionStartedAt,
            TimelineOffsetMilliseconds = recording.TimelineOffsetMilliseconds,
            DurationMilliseconds = recording.DurationMilliseconds,
            Codec = recording.Codec,
            SampleRate = recording.SampleRate,
            BitRate = recording.BitRate,
            Role = recording.Role,
            Label = recording.Label,
            ColorHex = recording.ColorHex,
            RelativePath = "",
            WaveformRelativePath = null,
            WaveformSampleCount = 0,
            Segments = []
        })],
        RecognitionRuns = [.. source.RecognitionRuns.Select(run => new RecognitionRun
        {
            Id = run.Id,
            Mode = run.Mode,
            State = run.State,
            StartedAt = run.StartedAt,
            CompletedAt = run.CompletedAt,
            AudioRecordingIDs = [],
            BillableMilliseconds = run.BillableMilliseconds
        })],
        Transcripts = [.. source.Transcripts.Select(item => new TranscriptItem
        {
            Id = item.Id,
            InputID = item.InputID,
            RecordingID = item.RecordingID,
            RecognitionRunID = item.RecognitionRunID,
            RecognitionLanguage = item.RecognitionLanguage,
            Label = item.Label,
            ColorHex = item.ColorHex,
            RecognitionStartedAt = item.RecognitionStartedAt,
            StartMilliseconds = item.StartMilliseconds,
            EndMilliseconds = item.EndMilliseconds,
            Text = item.EffectiveText,
            Confidence = item.Confidence,
            ConfirmedAt = item.ConfirmedAt,
            CreatedAt = item.CreatedAt
        })],
        SessionType = source.SessionType,
        State = source.State
    };

    /// <summary>
    /// Drops items whose effective text is blank, then sorts by the recognition start passed
    /// through FloorToWholeSecond plus the item's StartMilliseconds. Ties fall back to
    /// StartMilliseconds and then to the id's D-format string compared ordinally, so equal keys
    /// still give one fixed order. Segments, validation and the revision fingerprint all rely on
    /// that order.
    /// </summary>
    public static IReadOnlyList<TranscriptItem> OrderedSource(
        IEnumerable<TranscriptItem> transcripts) => [.. transcripts
            .Where(item => !string.IsNullOrWhiteSpace(item.EffectiveText))
            .OrderBy(item => TranslationSourceRevisionFingerprint.FloorToWholeSecond(
                item.RecognitionStartedAt.ToUnixTimeMilliseconds()) + item.StartMilliseconds)
            .ThenBy(item => item.StartMilliseconds)
            .ThenBy(
                item => item.Id.ToString("D"),
                StringComparer.Ordinal)];

    /// <summary>
    /// True only when the existing session is a completed translation with at least one transcript,
    /// its stored source fingerprint matches ordinally, its segmentation version is current, and
    /// every transcript has a nonblank reuse token. A null session or null metadata fails the
    /// property pattern instead of throwing.
    /// </summary>
    public static bool CanSkipFormalRequest(MibevanSession? existingTranslation,string sourceRevisionFingerprint)
        => existingTranslation is {SessionRole:MibevanSessionRole.Translation,TranslationMetadata.GenerationState:TranslationGenerationState.Completed,Transcripts.Count:>0}
           && string.Equals(existingTranslation.TranslationMetadata.SourceRevisionFingerprint,sourceRevisionFingerprint,StringComparison.Ordinal)
           && existingTranslation.TranslationMetadata.BlockSegmentationVersion == CurrentBlockSegmentationVersion
           && existingTranslation.Transcripts.All(item => !string.IsNullOrWhiteSpace(item.TranslationSource?.ReuseToken));

    /// <summary>
    /// Emits one segment per ordered source item, with its fingerprint computed from the effective
    /// text. Labels are trimmed and colors pass through NormalizeFormalColorHex, so one malformed
    /// color throws and no segments are returned.
    /// </summary>
    public static IReadOnlyList<FormalTranslationSegmentRequest> CreateFormalSegments(
        MibevanSession sourceSession) => [.. OrderedSource(sourceSession.Transcripts).Select(item => new FormalTranslationSegmentRequest(
            item.Id,
            RecognitionLanguageCode.ToContractCode(item.RecognitionLanguage),
            item.EffectiveText,
            TranslationSourceFingerprint.Create(item.EffectiveText),
            item.RecognitionStartedAt,
            item.StartMilliseconds,
            item.EndMilliseconds,
            item.InputID,
            item.RecordingID,
            item.RecognitionRunID,
            item.Label.Trim(),
            NormalizeFormalColorHex(item.ColorHex)))];

    /// <summary>
    /// A null existing session yields an empty list. Only transcripts with a nonblank reuse token
    /// and nonblank text are offered, and each block carries the caller's target language code
    /// rather than one read from the session.
    /// </summary>
    public static IReadOnlyList<FormalTranslationReusableBlock> CreateReusableBlocks(
        MibevanSession? existingTranslation,
        string targetLanguageCode)
        => [.. (existingTranslation?.Transcripts ?? [])
            .Where(item => item.TranslationSource?.ReuseToken != null
                && !string.IsNullOrWhiteSpace(item.TranslationSource.ReuseToken)
                && !string.IsNullOrWhiteSpace(item.Text))
            .Select(item => new FormalTranslationReusableBlock(
                item.TranslationSource!.SourceTranscriptIDs,
                item.TranslationSource.SourceTextFingerprint,
                item.TranslationSource.SourceLanguageCode,
                targetLanguageCode,
                item.Text,
                item.TranslationSource.Provider,
                item.TranslationSource.IsPassThrough,
                item.TranslationSource.ReuseToken))];

    /// <summary>
    /// Validates the response, returns null when every block is pass-through, and otherwise builds
    /// a completed translation session whose transcripts follow the response's block order.
    /// </summary>
    public static MibevanSession? BuildTranslationSession(
        MibevanSession sourceSession,
        MibevanSession? existingTranslation,
        TranslationLanguage targetLanguage,
        FormalTranslationResponse response,
        DateTimeOffset now,
        Guid? translationSessionID = null)
    {
        // Only Source sessions can be translated; a translation passed here throws before any
        // validation.
        if (sourceSession.SessionRole != MibevanSessionRole.Source)
        {
            throw new InvalidOperationException("翻訳版から別の翻訳版は作成できません。");
        }

        var orderedSource = OrderedSource(sourceSession.Transcripts);
        ValidateBlocks(orderedSource, response.Blocks);
        // When every block is pass-through, no session is built and the caller gets null.
        if (response.Blocks.All(item => item.IsPassThrough)) return null;
        var sourceByID = orderedSource.ToDictionary(item => item.Id);
        // Indexes earlier transcripts that have a translation source by block identity. GroupBy
        // keeps the first of any duplicates, so ToDictionary cannot throw on a repeated identity.
        var reusableBlocks = (existingTranslation?.Transcripts ?? [])
            .Where(item => item.TranslationSource != null)
            .GroupBy(item => BlockIdentity(item))
            .Select(group => group.First())
            .ToDictionary(item => BlockIdentity(item), StringComparer.Ordinal);
        var transcripts = new List<TranscriptItem>(response.Blocks.Count);
        foreach (var block in response.Blocks)
        {
            // A block with the same source ids, alias-normalized language and fingerprint as an
            // earlier transcript reuses that transcript's id, edit, confirmation time and creation
            // time. Otherwise a new id and now are used.
            var identity = BlockIdentity(block.SourceTranscriptIDs, block.SourceLanguageCode, block.SourceTextFingerprint);
            reusableBlocks.TryGetValue(identity, out var reusable);
            // Indexing is safe because ValidateBlocks has already required a nonempty id list
            // whose ids all exist in the ordered source. Language and recognition start come from
            // this first source item.
            var first = sourceByID[block.SourceTranscriptIDs[0]];
            // Validation already rejects an end before the start, so the Math.Max below leaves the
            // end unchanged for validated blocks.
            transcripts.Add(new TranscriptItem
            {
                Id = reusable?.Id ?? Guid.NewGuid(),
                InputID = block.InputID,
                RecordingID = block.RecordingID,
                RecognitionRunID = block.RecognitionRunID,
                RecognitionLanguage = first.RecognitionLanguage,
                Label = block.Label,
                ColorHex = block.ColorHex,
                RecognitionStartedAt = first.RecognitionStartedAt,
                StartMilliseconds = block.StartMilliseconds,
                EndMilliseconds = Math.Max(block.StartMilliseconds, block.EndMilliseconds),
                Text = block.Text,
                TranslationSource = new TranscriptTranslationSource
                {
                    SourceTranscriptIDs = [.. block.SourceTranscriptIDs],
                    SourceText = block.SourceText,
                    SourceTextFingerprint = block.SourceTextFingerprint,
                    SourceLanguageCode = block.SourceLanguageCode,
                    Provider = block.Provider,
                    IsPassThrough = block.IsPassThrough,
                    ReuseToken = block.ReuseToken
                },
                Edit = reusable?.Edit,
                ConfirmedAt = reusable?.ConfirmedAt,
                CreatedAt = reusable?.CreatedAt ?? now
            });
        }

        // Uses the response provider when it is nonblank, else the first nonblank block provider,
        // else the literal unknown.
        var provider = string.IsNullOrWhiteSpace(response.Provider)
            ? response.Blocks.Select(item => item.Provider).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? "unknown"
            : response.Provider;

        // The id keeps the existing translation's id, else the caller's id, else a new one; an
        // existing title and creation time are kept too. A new title appends the target language
        // name in full-width parentheses. The revision fingerprint is computed from the same
        // ordered source that was validated, which is what CanSkipFormalRequest later compares.
        return new MibevanSession
        {
            Id = existingTranslation?.Id ?? (translationSessionID ?? Guid.NewGuid()),
            OwnerAccountID = sourceSession.OwnerAccountID,
            Title = existingTranslation?.Title ?? $"{sourceSession.Title}（{targetLanguage.Name}）",
            CreatedAt = existingTranslation?.CreatedAt ?? now,
            SchemaVersion = 4,
            SessionRole = MibevanSessionRole.Translation,
            TranslationMetadata = new TranslationSessionMetadata
            {
                SourceSessionID = sourceSession.Id,
                TargetLanguageCode = targetLanguage.Code,
                TargetLanguageName = targetLanguage.Name,
                ArtifactOwnerSessionID = sourceSession.TranslationMetadata?.ArtifactOwnerSessionID
                    ?? sourceSession.Id,
                Provider = provider,
                GenerationState = TranslationGenerationState.Completed,
                GeneratedAt = now,
                SourceRevisionFingerprint = TranslationSourceRevisionFingerprint.Create(orderedSource),
                BlockSegmentationVersion = CurrentBlockSegmentationVersion
            },
            RealtimeTranslationConfiguration = null,
            UpdatedAt = now,
            DurationMilliseconds = sourceSession.DurationMilliseconds,
            Inputs = [],
            Transcripts = transcripts,
            Translations = [],
            RealtimeTranslations = [],
            Recordings = [.. sourceSession.Recordings.Select(recording => new AudioRecording
            {
                Id = recording.Id,
                RecognitionRunID = recording.RecognitionRunID,
                InputID = recording.InputID,
                RecognitionStartedAt = recording.RecognitionStartedAt,
                TimelineOffsetMilliseconds = recording.TimelineOffsetMilliseconds,
                DurationMilliseconds = recording.DurationMilliseconds,
                Codec = recording.Codec,
                SampleRate = recording.SampleRate,
                BitRate = recording.BitRate,
                Role = recording.Role,
                Label = recording.Label,
                ColorHex = recording.ColorHex,
                RelativePath = "",
                WaveformRelativePath = null,
                WaveformSampleCount = 0,
                Segments = []
            })],
            SessionType = sourceSession.SessionType,
            State = MibevanSessionState.Completed,
            MediaSource = null,
            RecognitionRuns = [.. sourceSession.RecognitionRuns.Select(run => new RecognitionRun
            {
                Id = run.Id,
                Mode = run.Mode,
                State = run.State,
                StartedAt = run.StartedAt,
                CompletedAt = run.CompletedAt,
                AudioRecordingIDs = [],
                BillableMilliseconds = run.BillableMilliseconds
            })]
        };
    }

    /// <summary>
    /// Reports whether applying nextBlocks would drop any edited transcript of the existing
    /// translation.
    /// </summary>
    public static bool WouldReplaceEditedBlocks(
        MibevanSession? existingTranslation,
        IReadOnlyList<FormalTranslationBlock> nextBlocks)
    {
        // With no existing translation there is nothing edited to lose.
        if (existingTranslation == null) return false;
        var reusable = nextBlocks
            .Select(block => BlockIdentity(block.SourceTranscriptIDs, block.SourceLanguageCode, block.SourceTextFingerprint))
            .ToHashSet(StringComparer.Ordinal);
        // An edited transcript counts as replaced when its identity is absent from the next
        // blocks. One without a translation source has the empty identity, which never matches,
        // because built identities always contain separators.
        return existingTranslation.Transcripts.Any(item =>
            item.Edit != null && !reusable.Contains(BlockIdentity(item)));
    }

    /// <summary>
    /// A pending response is returned without calling request, so request is only null-checked and
    /// invoked when nothing is pending.
    /// </summary>
    public static Task<FormalTranslationResponse> GetOrRequestFormalResponseAsync(
        FormalTranslationResponse? pendingResponse,
        Func<Task<FormalTranslationResponse>> request)
        => pendingResponse is not null
            ? Task.FromResult(pendingResponse)
            : (request ?? throw new ArgumentNullException(nameof(request))).Invoke();

    /// <summary>
    /// Throws InvalidDataException unless the blocks cover the ordered source ids in order and each
    /// block's text, fingerprint, timing and metadata agree with its source items.
    /// </summary>
    public static void ValidateBlocks(
        IReadOnlyList<TranscriptItem> orderedSource,
        IReadOnlyList<FormalTranslationBlock> blocks)
    {
        // An empty source or an empty block list is rejected outright.
        if (orderedSource.Count == 0 || blocks.Count == 0)
        {
            throw new InvalidDataException("翻訳結果に発話またはブロックがありません。");
        }

        var orderedIDs = orderedSource.Select(item => item.Id).ToArray();
        var blockIDs = blocks.SelectMany(item => item.SourceTranscriptIDs).ToArray();
        // ToDictionary throws ArgumentException if the ordered source holds a duplicate id.
        var sourceIndexByID = orderedIDs
            .Select((id, index) => new { id, index })
            .ToDictionary(item => item.id, item => item.index);
        // Unknown ids map to -1 so the check below can reject them.
        var sourceIndices = blockIDs
            .Select(id => sourceIndexByID.GetValueOrDefault(id, -1))
            .ToArray();
        // For source A, B, C, blocks [A,B],[C] give indices 0,1,2 and pass. Blocks [B],[A,C] give
        // 1,0,2 and fail the order check, and [A],[C] fail because B is missing from the set.
        if (sourceIndices.Any(index => index < 0)
            || sourceIndices.Zip(sourceIndices.Skip(1),(left,right) => left <= right).Any(isOrdered => !isOrdered)
            || !orderedIDs.ToHashSet().SetEquals(blockIDs))
        {
            throw new InvalidDataException("翻訳結果の発話IDが元の順序・範囲と一致しません。");
        }

        var sourceByID = orderedSource.ToDictionary(item => item.Id);
        foreach (var block in blocks)
        {
            // Duplicate ids inside one block, blank text or source text, or a fingerprint that
            // differs from one recomputed from SourceText all reject the block.
            if (block.SourceTranscriptIDs.Count == 0 || block.SourceTranscriptIDs.Distinct().Count() != block.SourceTranscriptIDs.Count
                || string.IsNullOrWhiteSpace(block.Text) || string.IsNullOrWhiteSpace(block.SourceText)
                || block.SourceTextFingerprint != TranslationSourceFingerprint.Create(block.SourceText))
            {
                throw new InvalidDataException("翻訳ブロックの本文またはfingerprintが不正です。");
            }

            var sources = block.SourceTranscriptIDs.Select(id => sourceByID[id]).ToArray();
            var first = sources[0];
            // Source texts are NFC-normalized and joined with newlines, and SourceText must appear
            // in that string ordinally. For sources Hello and world, the sequence is Hello\nworld,
            // so lo\nwor passes.
            var sequence = string.Join("\n", sources.Select(item => item.EffectiveText.Normalize(NormalizationForm.FormC)));
            // The block's time must lie between the first source's start and the last source's
            // end, with the end not before the start.
            if (!sequence.Contains(block.SourceText, StringComparison.Ordinal)
                || block.StartMilliseconds < first.StartMilliseconds
                || block.EndMilliseconds > sources[^1].EndMilliseconds
                || block.EndMilliseconds < block.StartMilliseconds)
            {
                throw new InvalidDataException("翻訳ブロックの原文snapshotまたは時刻が一致しません。");
            }

            // Every source item in a block must share input, recording, run, recognition language
            // and trimmed label with the first. Colors are not compared here.
            if (sources.Any(item =>
                    item.InputID != first.InputID || item.RecordingID != first.RecordingID
                    || item.RecognitionRunID != first.RecognitionRunID || item.RecognitionLanguage != first.RecognitionLanguage
                    || !string.Equals(item.Label.Trim(), first.Label.Trim(), StringComparison.Ordinal)))
            {
                throw new InvalidDataException("翻訳ブロックがhard boundaryを越えています。");
            }

            // Block metadata must match the first source: its untrimmed label against the trimmed
            // source label, its color against the normalized source color, and its language code
            // by alias equivalence.
            if (block.InputID != first.InputID || block.RecordingID != first.RecordingID
                || block.RecognitionRunID != first.RecognitionRunID
                || !string.Equals(block.Label, first.Label.Trim(), StringComparison.Ordinal)
                || !string.Equals(block.ColorHex, NormalizeFormalColorHex(first.ColorHex), StringComparison.Ordinal)
                || !TranslationLanguageAlias.AreEquivalent(block.SourceLanguageCode, RecognitionLanguageCode.ToContractCode(first.RecognitionLanguage)))
            {
                throw new InvalidDataException("翻訳ブロックの元発話metadataが一致しません。");
            }
        }
    }

    /// <summary>
    /// Trims, drops one leading #, requires exactly six hex digits and uppercases. For example, '
    /// #a1b2c3 ' becomes A1B2C3, while #abc throws InvalidDataException.
    /// </summary>
    private static string NormalizeFormalColorHex(string value)
    {
        var normalized = value.Trim();
        if (normalized.StartsWith('#')) normalized = normalized[1..];
        if (normalized.Length != 6 || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("翻訳元の話者色は6桁の16進数で指定してください。");
        }

        return normalized.ToUpperInvariant();
    }

    private static string BlockIdentity(TranscriptItem item)
    {
        var source = item.TranslationSource;
        // Items without a translation source get the empty string.
        if (source == null) return "";
        return BlockIdentity(
            source.SourceTranscriptIDs,
            source.SourceLanguageCode,
            source.SourceTextFingerprint);
    }

    /// <summary>
    /// Joins the D-format ids with commas, then adds the alias-normalized language and the
    /// fingerprint, separated by |. Id order is therefore part of the identity, and a reordered id
    /// list counts as a different block.
    /// </summary>
    private static string BlockIdentity(
        IEnumerable<Guid> sourceTranscriptIDs,
        string sourceLanguageCode,
        string sourceTextFingerprint)
        => $"{string.Join(',', sourceTranscriptIDs.Select(item => item.ToString("D")))}|{TranslationLanguageAlias.Normalize(sourceLanguageCode)}|{sourceTextFingerprint}";
}
