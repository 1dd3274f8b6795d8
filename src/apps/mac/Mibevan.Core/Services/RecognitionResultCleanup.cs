/*
 * Removes every transcript produced by one recognition run, along with the translations and
 * realtime translations that point at those transcripts.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

public static class RecognitionResultCleanup
{
    public static void DiscardRun(MibevanSession session, Guid runId)
    {
        // The IDs are collected before removal, because afterwards the dependent translations
        // could no longer be matched.
        var removed = session.Transcripts.Where(item => item.RecognitionRunID == runId).Select(item => item.Id).ToHashSet();
        session.Transcripts.RemoveAll(item => item.RecognitionRunID == runId);
        session.Translations.RemoveAll(item => removed.Contains(item.TranscriptID));
        session.RealtimeTranslations.RemoveAll(item => removed.Contains(item.SourceTranscriptID));
    }
}
