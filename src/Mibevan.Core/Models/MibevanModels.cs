/*
 * Declares shared model types with no behavior: a record with value equality holding an available
 * credit amount in milliseconds, and enumerations whose members take implicit values 0, 1, 2 and
 * onward in declaration order.
 */
namespace Mibevan.Core.Models;

public sealed record CreditBalance(long AvailableMilliseconds);

public enum InputKind
{
    Application,
    Device
}

public enum RecognitionLanguage
{
    Japanese,
    English,
    Chinese,
    Korean
}

public enum MibevanSessionType
{
    Live,
    Media
}

/// <summary>
/// An unset MibevanSessionState field defaults to Ready, because Ready is the zero member.
/// </summary>
public enum MibevanSessionState
{
    Ready,
    Importing,
    AwaitingCredit,
    Recognizing,
    Completed,
    Failed,
    MissingSource
}

public enum MibevanSessionRole
{
    Source,
    Translation,
    Subtitle,
    Teacher
}

public enum RecognitionRunMode
{
    Realtime,
    MediaFile
}

public enum RecognitionRunState
{
    Queued,
    Running,
    Completed,
    Cancelled,
    Failed
}

public enum SessionBannerKind
{
    Error,
    Information
}

public enum TranslationGenerationState
{
    Generating,
    Completed,
    Failed,
    Updating
}

/// <summary>
/// Original is the zero member, so a default TranscriptEditSpanKind reads as Original.
/// </summary>
public enum TranscriptEditSpanKind
{
    Original,

    Replacement,

    Insertion
}

public enum TranscriptTimingQuality
{
    SourceToken,
    Estimated,
    DocumentRange
}

public enum ExternalMediaKind
{
    Audio,
    Video
}
