/*
 * Plain data holders for captured audio: a recording carries the ids that tie it to a recognition
 * run and an input, its timing and encoding fields, and an ordered list of segments, each with its
 * own file path, start offset, duration and waveform data.
 */
namespace Mibevan.Core.Models;

public sealed class AudioRecordingSegment {
    public int Index { get; set; }
    public string RelativePath { get; set; } = "";
    public long StartMilliseconds { get; set; }
    public long DurationMilliseconds { get; set; }
    public string WaveformRelativePath { get; set; } = "";
    public int WaveformSampleCount { get; set; }
    public string Codec { get; set; } = "";
    public int BitRate { get; set; }
}

public sealed class AudioRecording {
    public Guid Id { get; set; }
    public Guid RecognitionRunID { get; set; }
    public Guid InputID { get; set; }
    public DateTimeOffset RecognitionStartedAt { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate or add segments without a null
    /// check.
    /// </summary>
    public List<AudioRecordingSegment> Segments { get; set; } = [];
    public string RelativePath { get; set; } = "";
    public string? WaveformRelativePath { get; set; }
    public int WaveformSampleCount { get; set; }
    public long TimelineOffsetMilliseconds { get; set; }
    public long DurationMilliseconds { get; set; }
    public string Codec { get; set; } = "";
    public int SampleRate { get; set; }
    public int BitRate { get; set; }
    public string Role { get; set; } = "liveChannel";
    public string? Label { get; set; }
    public string? ColorHex { get; set; }
}
