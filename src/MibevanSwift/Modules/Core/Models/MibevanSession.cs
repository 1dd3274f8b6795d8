/*
 * Persisted session model. Stored properties go to JSON, while the JsonIgnore properties work out
 * playback gain, trim bounds and parent links from them on each read. ExtensionData keeps unknown
 * JSON members across a read-then-write round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mibevan.Core.Models;

public sealed record SubtitleSessionMetadata(Guid SourceSessionID, Guid ArtifactOwnerSessionID);

public sealed class MibevanSession {
    public double? PlaybackGain { get; set; }
    public long? MediaTrimStartMilliseconds { get; set; }
    public long? MediaTrimEndMilliseconds { get; set; }

    [JsonIgnore]
    public double EffectivePlaybackGain =>
        double.IsFinite(PlaybackGain ?? 1)
            ? Math.Clamp(PlaybackGain ?? 1, 0, 4)
            : 1;

    [JsonIgnore]
    public long MediaPlaybackEnd =>
        Math.Clamp(
            MediaTrimEndMilliseconds ?? DurationMilliseconds,
            1,
            Math.Max(1, DurationMilliseconds));

    [JsonIgnore]
    public long MediaPlaybackStart =>
        Math.Clamp(
            MediaTrimStartMilliseconds ?? 0,
            0,
            MediaPlaybackEnd - 1);

    public int SchemaVersion { get; set; } = 4;
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string? OwnerAccountID { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long DurationMilliseconds { get; set; }
    public List<InputConfiguration> Inputs { get; set; } = [];
    public List<TranscriptItem> Transcripts { get; set; } = [];
    public List<TranscriptTranslation> Translations { get; set; } = [];
    public List<RealtimeTranscriptTranslation> RealtimeTranslations { get; set; } = [];
    public MibevanSessionType SessionType { get; set; }
    public MibevanSessionRole SessionRole { get; set; }
    public TranslationSessionMetadata? TranslationMetadata { get; set; }
    public SubtitleSessionMetadata? SubtitleMetadata { get; set; }
    public List<TranscriptItem>? SubtitleSources { get; set; }

    [JsonIgnore]
    public Guid? ParentSessionID =>
        SubtitleMetadata?.SourceSessionID ?? TranslationMetadata?.SourceSessionID;

    [JsonIgnore]
    public Guid ArtifactOwnerSessionID =>
        SubtitleMetadata?.ArtifactOwnerSessionID ??
        TranslationMetadata?.ArtifactOwnerSessionID ??
        Id;
    public List<AudioRecording> Recordings { get; set; } = [];
    public List<RecognitionRun> RecognitionRuns { get; set; } = [];
    public MibevanSessionState State { get; set; }
    public ExternalMediaReference? MediaSource { get; set; }
    public RealtimeTranslationConfiguration? RealtimeTranslationConfiguration { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
