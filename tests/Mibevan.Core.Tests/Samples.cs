/*
 * Builds test transcript items and sessions that share one input, recording and run id and one
 * fixed start time. This makes items created separately eligible for merging, billing and run
 * filtering.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Tests;

static class Samples
{
    public static readonly Guid Input = Guid.NewGuid();
    public static readonly Guid Recording = Guid.NewGuid();
    public static readonly Guid Run = Guid.NewGuid();
    public static readonly DateTimeOffset Started = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Acp stays null when no tokens are given, so tests without tokens exercise the paths that
    /// work out timing without token times.
    /// </summary>
    public static TranscriptItem Item(string text, long start, long end, params (string Written, long Start, long End)[] tokens) => new()
    {
        Id = Guid.NewGuid(),
        InputID = Input,
        RecordingID = Recording,
        RecognitionRunID = Run,
        Text = text,
        RecognitionStartedAt = Started,
        StartMilliseconds = start,
        EndMilliseconds = end,
        Label = "話者A",
        CreatedAt = Started,
        Acp = tokens.Length == 0 ? null : new AcpRecognitionMetadata
        {
            Tokens = [.. tokens.Select(token => new AcpRecognitionToken
            {
                Written = token.Written,
                StartMilliseconds = token.Start,
                EndMilliseconds = token.End
            })]
        }
    };

    /// <summary>
    /// Sessions are always Media sources titled "会議"; the subtitle-session test builds its expected
    /// title from this.
    /// </summary>
    public static MibevanSession Session(params TranscriptItem[] items) => new()
    {
        Id = Guid.NewGuid(),
        Title = "会議",
        SessionType = MibevanSessionType.Media,
        SessionRole = MibevanSessionRole.Source,
        Transcripts = [.. items]
    };
}
