/*
 * Data shapes for a translation service: language entries, segments sent for formal translation,
 * reusable prior results, and the responses, estimates and job status read back, plus an exception
 * that carries a service error code and status. The two response types that hold translated text
 * accept it under either the translatedText or the text JSON key and expose one non-null Text.
 */
using System.Text.Json.Serialization;

namespace Mibevan.Core.Services
{
    public sealed record TranslationLanguage(string Code, string Name);

    public sealed record FormalTranslationSegmentRequest(
        Guid TranscriptID,
        string SourceLanguageCode,
        string Text,
        string SourceTextFingerprint,
        DateTimeOffset RecognitionStartedAt,
        long StartMilliseconds,
        long EndMilliseconds,
        Guid InputID,
        Guid RecordingID,
        Guid? RecognitionRunID,
        string Label,
        string ColorHex);

    public sealed record FormalTranslationReusableBlock(
        List<Guid> SourceTranscriptIDs,
        string SourceTextFingerprint,
        string SourceLanguageCode,
        string TargetLanguageCode,
        string TranslatedText,
        string Provider,
        bool IsPassThrough,
        string? ReuseToken);

    public sealed class RealtimeTranslationResponse
    {
        [JsonPropertyName("translatedText")]
        public string? TranslatedText { get; set; }

        [JsonPropertyName("text")]
        public string? LegacyText { get; set; }

        /// <summary>
        /// Prefers translatedText, falls back to the text key, then to an empty string, so callers
        /// never see null; a payload carrying only text yields that value. Excluded from
        /// serialization so only the two raw keys round-trip.
        /// </summary>
        [JsonIgnore]
        public string Text => TranslatedText ?? LegacyText ?? "";

        /// <summary>
        /// Stays "unknown" when the payload omits a provider value.
        /// </summary>
        public string Provider { get; set; } = "unknown";
        public bool IsPassThrough { get; set; }
    }

    public sealed class FormalTranslationBlock
    {
        [JsonPropertyName("translatedText")]
        public string? TranslatedText { get; set; }

        [JsonPropertyName("text")]
        public string? LegacyText { get; set; }

        public long StartMilliseconds { get; set; }
        public long EndMilliseconds { get; set; }
        /// <summary>
        /// Starts empty, so a payload without this key leaves an empty list rather than null.
        /// </summary>
        public List<Guid> SourceTranscriptIDs { get; set; } = new();
        public string SourceText { get; set; } = "";
        public string SourceTextFingerprint { get; set; } = "";
        public string SourceLanguageCode { get; set; } = "";
        public Guid InputID { get; set; }
        public Guid RecordingID { get; set; }
        public Guid? RecognitionRunID { get; set; }
        public string Label { get; set; } = "";
        public string ColorHex { get; set; } = "8B5CF6";
        public bool IsPassThrough { get; set; }
        public bool IsReused { get; set; }
        public string? ReuseToken { get; set; }
        public string Provider { get; set; } = "unknown";

        /// <summary>
        /// Same fallback as the realtime response: translatedText, then text, then an empty string.
        /// </summary>
        [JsonIgnore]
        public string Text => TranslatedText ?? LegacyText ?? "";
    }

    public sealed class FormalTranslationResponse
    {
        public string? Provider { get; set; }
        public long TargetMilliseconds { get; set; }
        public double BillingRate { get; set; }
        public long BillableMilliseconds { get; set; }
        /// <summary>
        /// Nullable, unlike BillableMilliseconds, so a missing value stays distinct from a charge
        /// of zero.
        /// </summary>
        public long? ChargedMilliseconds { get; set; }
        public bool NoTranslationRequired { get; set; }
        public int ReusedBlockCount { get; set; }
        public Guid? IdempotencyKey { get; set; }
        /// <summary>
        /// Starts empty, so a response with no blocks key can be iterated without a null check.
        /// </summary>
        public List<FormalTranslationBlock> Blocks { get; set; } = new();
    }

    public sealed class FormalTranslationEstimate
    {
        public Guid SourceSessionID { get; set; }
        public string TargetLanguageCode { get; set; } = "";
        public long TargetMilliseconds { get; set; }
        public double BillingRate { get; set; }
        public long BillableMilliseconds { get; set; }
        public int TotalBlockCount { get; set; }
        public int TranslationBlockCount { get; set; }
        public int ReusedBlockCount { get; set; }
        public int PassThroughBlockCount { get; set; }
        public bool NoTranslationRequired { get; set; }
    }

    /// <summary>
    /// Internal, so the job identifier and status are visible only inside this assembly; both
    /// default to empty strings.
    /// </summary>
    internal sealed class FormalTranslationJobResponse
    {
        public string JobID { get; set; } = "";
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Keeps the service's error code and numeric status next to the message, so callers can branch
    /// on Code or StatusCode instead of parsing message text.
    /// </summary>
    public sealed class MibevanApiException : Exception
    {
        public MibevanApiException(string code, string message, int statusCode) : base(message)
        {
            Code = code;
            StatusCode = statusCode;
        }

        public string Code { get; }
        public int StatusCode { get; }
    }
}
