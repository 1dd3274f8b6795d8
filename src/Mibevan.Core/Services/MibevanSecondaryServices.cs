/*
 * Declares service-level enumerations with no behavior, each numbered from zero in declaration
 * order.
 */
namespace Mibevan.Core.Services;

public enum TranscriptExportFormat
{
    PlainText,
    Csv,
    Srt,
    Sbv
}

public enum SubtitleExportLanguage
{
    Japanese,
    Other
}

/// <summary>
/// UpdateAvailable is the zero member, so an uninitialized ReleaseCheckStatus reads as
/// UpdateAvailable rather than Failed.
/// </summary>
public enum ReleaseCheckStatus
{
    UpdateAvailable,
    UpToDate,
    Failed
}

public enum AcpAsyncJobStatus
{
    Queued,
    Started,
    Processing,
    Completed,
    Error
}

public enum CaptureHealthAction
{
    None,
    Recover,
    Stop
}

public enum UserDictionaryMutationOperation
{
    Upsert,
    Delete
}
