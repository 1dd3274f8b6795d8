/*
 * Maps each RecognitionLanguage value to the short code used in alias comparisons and
 * fingerprints. Any other value, such as an undefined cast, throws ArgumentOutOfRangeException.
 */
namespace Mibevan.Core.Services;

using Mibevan.Core.Models;

public static class RecognitionLanguageCode
{
    public static string ToContractCode(RecognitionLanguage language) =>
        language switch
        {
            RecognitionLanguage.Japanese => "ja",
            RecognitionLanguage.English => "en",
            RecognitionLanguage.Chinese => "zh",
            RecognitionLanguage.Korean => "ko",
            _ => throw new ArgumentOutOfRangeException(nameof(language))
        };
}
