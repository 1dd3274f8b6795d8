/*
 * Builds the Japanese completion message shown after file recognition, and defines the records for
 * per-character subtitle timing. A cue's text is always rebuilt by joining its timed characters
 * rather than being stored separately.
 */
using System.Text.Json.Serialization;

namespace Mibevan.Core.Models;

public static class MediaRecognitionResultMessage {
    public static string Make(
        long fileMilliseconds,
        long targetMilliseconds,
        long consumedMilliseconds)
    {
        var lines = new List<string> {
            "ファイル認識が完了しました。",
            "動画・音声の長さ: " + Duration(fileMilliseconds)
        };
        // The target-length line appears only when the recognized span differs from the full file
        // length.
        if (targetMilliseconds != fileMilliseconds) {
            lines.Add("認識対象の長さ: " + Duration(targetMilliseconds));
        }
        lines.Add("実際に認識で使用した時間（発話時間）: " +
            Duration(consumedMilliseconds));
        return string.Join("\n", lines);
    }

    private static string Duration(long milliseconds) {
        // Negative input is treated as 0, and the output is hh:mm:ss.fff with no cap on hours, so
        // 3723004 ms gives 01:02:03.004.
        var value = Math.Max(0, milliseconds);
        return $"{value / 3_600_000:00}:{((value / 60_000) % 60):00}:{((value / 1_000) % 60):00}.{(value % 1_000):000}";
    }
}

public sealed record SubtitleTimedCharacter(
    string Text,
    long StartMilliseconds,
    long EndMilliseconds,
    TranscriptTimingQuality Quality,
    Guid? SourceID = null,
    int? SourceCharacterIndex = null,
    int? SourceTokenIndex = null);

public sealed record SubtitleTimingBoundary(int Offset, long LeftEnd, long RightStart);

public sealed record SubtitleTimingMap(
    List<SubtitleTimedCharacter> Characters,
    List<SubtitleTimingBoundary> Boundaries)
{
    [JsonIgnore]
    public string Text => string.Concat(Characters.Select(value => value.Text));
}

public sealed record SubtitleCueTiming(
    long ReferenceStartMilliseconds,
    long ReferenceDurationMilliseconds,
    SubtitleTimingMap Offsets)
{
    /// <summary>
    /// These settable and init-only members sit outside the positional parameters, so they are
    /// assigned apart from the constructor, through object initializers or with-expressions.
    /// </summary>
    public Guid? SourceTranscriptID { get; set; }
    public Guid? SourceEditRevisionID { get; set; }
    public long? FineStartMilliseconds { get; set; }
    public long? FineEndMilliseconds { get; set; }
    public long DisplayStartMilliseconds { get; set; }
    public long DisplayEndMilliseconds { get; set; }
    public bool ContinuesPrevious { get; set; }
    public bool ContinuesNext { get; set; }
    public bool IsTimeAdjusted { get; init; }
    public long? OriginalStartMilliseconds { get; init; }
    public long? OriginalEndMilliseconds { get; init; }

    [JsonIgnore]
    public string Text => Offsets.Text;
}
