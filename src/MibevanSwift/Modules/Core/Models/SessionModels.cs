/*
 * Persisted data models for a session's external media, recognition runs, input settings,
 * recognized transcripts and the user's edits to them. A TranscriptItem holds the recognized text
 * and its timing. Optional edit data sits in TranscriptEdit, whose spans can link back into the
 * source text by character and token indices. Derived properties prefer the edited text over the
 * recognized text and compute the absolute start time. TranslationTextLayout normalizes line
 * breaks for transcripts that came from translation.
 */
using System.Text.Json.Serialization;

namespace Mibevan.Core.Models;

public sealed class ExternalMediaReference {
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string OriginalAbsolutePath { get; set; } = "";
    public ExternalMediaKind Kind { get; set; }
    public string? BookmarkDataBase64 { get; set; }
    public string? WindowsFutureAccessToken { get; set; }
    /// <summary>
    /// Defaults to true, so a reference read from JSON that lacks this member counts as available.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
    public long DurationMilliseconds { get; set; }
    public long? FileSize { get; set; }
    public DateTimeOffset? ModifiedAt { get; set; }
}

public sealed class RecognitionRun {
    public Guid Id { get; set; }
    public RecognitionRunMode Mode { get; set; }
    public RecognitionRunState State { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public long BillableMilliseconds { get; set; }
    public string? CreditReservationID { get; set; }
    public List<Guid> AudioRecordingIDs { get; set; } = [];
    /// <summary>
    /// These lists are nullable, unlike AudioRecordingIDs, so under the shared WhenWritingNull
    /// option an unset value is left out of the JSON.
    /// </summary>
    public List<string>? ProviderJobIDs { get; set; }
    public string? ProviderStatus { get; set; }
    public List<string>? DictionaryAccountIDs { get; set; }
    public Dictionary<string, string>? DictionaryCacheHashes { get; set; }
}

public sealed class InputConfiguration {
    /// <summary>
    /// Backing field, so every assignment goes through NormalizeRecognitionGain, including
    /// assignments made by JSON deserialization through the setter.
    /// </summary>
    private double recognitionGainDecibels;

    public Guid Id { get; set; }
    public InputKind Kind { get; set; }
    public string? SourceID { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// The default color is stored as six hex digits with no leading hash, the same as
    /// TranscriptItem's default.
    /// </summary>
    public string ColorHex { get; set; } = "8B5CF6";
    public string? OutputDeviceUID { get; set; }
    public bool IsInputMuted { get; set; }
    public bool IsOutputMuted { get; set; }
    public bool IsEchoCancellationEnabled { get; set; } = true;

    public double RecognitionGainDecibels {
        get => recognitionGainDecibels;
        set => recognitionGainDecibels = NormalizeRecognitionGain(value);
    }

    public RecognitionLanguage RecognitionLanguage { get; set; }

    /// <summary>
    /// Non-finite values become 0 and finite values are clamped to 0..18, so -3 gives 0 and 25
    /// gives 18.
    /// </summary>
    public static double NormalizeRecognitionGain(double value) {
        return double.IsFinite(value)
            ? Math.Clamp(value, 0, 18)
            : 0;
    }
}

public sealed class AcpRecognitionToken {
    public string Written { get; set; } = "";
    public string? Spoken { get; set; }
    public long? StartMilliseconds { get; set; }
    public long? EndMilliseconds { get; set; }
    public double? Confidence { get; set; }
    public string? Label { get; set; }
    public string? Language { get; set; }
}

public sealed class AcpRecognitionMetadata {
    public string EventType { get; set; } = "";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? UtteranceID { get; set; }
    public string? ResponseText { get; set; }
    public string? ResultText { get; set; }
    public string? RuleName { get; set; }
    public long DetectedStartMilliseconds { get; set; }
    public long DetectedEndMilliseconds { get; set; }
    public List<AcpRecognitionToken> Tokens { get; set; } = [];
    public string RawResponseJSON { get; set; } = "";
}

public sealed class TranscriptEditSpan {
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// The index fields are nullable, so a span may carry no link into the source characters or
    /// tokens.
    /// </summary>
    public int? SourceCharacterStartIndex { get; set; }
    public int? SourceCharacterEndIndex { get; set; }
    public int? SourceTokenStartIndex { get; set; }
    public int? SourceTokenEndIndex { get; set; }
    public long StartMilliseconds { get; set; }
    public long EndMilliseconds { get; set; }
    public TranscriptEditSpanKind Kind { get; set; }
    public TranscriptTimingQuality TimingQuality { get; set; }
}

public sealed class TranscriptEditRevision {
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    public List<TranscriptEditSpan> Spans { get; set; } = [];
    public TranscriptTimingQuality TimingQuality { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TranscriptEdit {
    public string Text { get; set; } = "";
    public List<TranscriptEditSpan> Spans { get; set; } = [];
    public long SourceStartMilliseconds { get; set; }
    public long SourceEndMilliseconds { get; set; }
    public TranscriptTimingQuality TimingQuality { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<TranscriptEditRevision> Revisions { get; set; } = [];
}

public sealed class TranscriptItem {
    public Guid Id { get; set; }
    public Guid InputID { get; set; }
    public Guid RecordingID { get; set; }
    public Guid? RecognitionRunID { get; set; }
    public string Text { get; set; } = "";
    public RecognitionLanguage RecognitionLanguage { get; set; }
    public DateTimeOffset RecognitionStartedAt { get; set; }
    public long StartMilliseconds { get; set; }
    public long EndMilliseconds { get; set; }
    public double? Confidence { get; set; }
    public AcpRecognitionMetadata? Acp { get; set; }
    public TranscriptTranslationSource? TranslationSource { get; set; }
    public TranscriptEdit? Edit { get; set; }
    public SubtitleCueTiming? SubtitleTiming { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string Label { get; set; } = "";
    public string ColorHex { get; set; } = "8B5CF6";

    [JsonIgnore]
    public DateTimeOffset AbsoluteStartDate =>
        RecognitionStartedAt.AddMilliseconds(StartMilliseconds);

    [JsonIgnore]
    public string EffectiveText {
        get {
            // Edited text wins whenever an Edit exists, even if that text is empty; only a null
            // Edit falls back to the recognized Text.
            var value = Edit?.Text ?? Text;
            // Only transcripts that carry a TranslationSource are compacted; recognized text is
            // returned untouched.
            return TranslationSource is null
                ? value
                : TranslationTextLayout.Compact(value);
        }
    }

    [JsonIgnore]
    public bool IsConfirmed => ConfirmedAt is not null || Edit is not null;
}

public static class TranslationTextLayout {
    /// <summary>
    /// Turns CRLF and lone CR into LF, trims each line, drops empty lines and rejoins with LF, so "
    /// a \r\n\r\nb " becomes "a\nb"; an all-blank input gives an empty string.
    /// </summary>
    public static string Compact(string text) {
        return string.Join(
            '\n',
            text.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0));
    }
}
