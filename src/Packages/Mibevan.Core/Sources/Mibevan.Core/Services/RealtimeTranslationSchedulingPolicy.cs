/*
 * Decides whether a transcript still needs a realtime translation. It must have non-blank
 * effective text, a language other than the target, and no existing translation pointing to its
 * Id.
 */
namespace Mibevan.Core.Services;

using Mibevan.Core.Models;

public static class RealtimeTranslationSchedulingPolicy
{
    public static bool ShouldTranslate(
        TranscriptItem transcript,
        string targetLanguageCode,
        IEnumerable<RealtimeTranscriptTranslation> existingTranslations) =>
        !String.IsNullOrWhiteSpace(transcript.EffectiveText)
            && !TranslationLanguageAlias.AreEquivalent(RecognitionLanguageCode.ToContractCode(transcript.RecognitionLanguage), targetLanguageCode)
            && !existingTranslations.Any(item => item.SourceTranscriptID == transcript.Id);
}
