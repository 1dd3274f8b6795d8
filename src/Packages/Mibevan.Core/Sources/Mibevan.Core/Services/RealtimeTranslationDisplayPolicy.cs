/*
 * Decides whether a realtime line is shown in source style: only while translation is enabled,
 * before any translation exists, and when the target is set.
 */
namespace Mibevan.Core.Services;

using Mibevan.Core.Models;

public static class RealtimeTranslationDisplayPolicy
{
    public static bool UsesSourceStyle(
        RecognitionLanguage sourceLanguage,
        string targetLanguageCode,
        bool isTranslationEnabled,
        bool hasTranslation)
    {
        if (!isTranslationEnabled || hasTranslation || String.IsNullOrWhiteSpace(targetLanguageCode)) return false;
        // Source and target are compared after alias folding, so zh against zh-CN is not a
        // different language.
        return !TranslationLanguageAlias.AreEquivalent(RecognitionLanguageCode.ToContractCode(sourceLanguage), targetLanguageCode);
    }
}
