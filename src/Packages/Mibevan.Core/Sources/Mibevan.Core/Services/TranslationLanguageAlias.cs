/*
 * Compares language codes after trimming, turning underscores into hyphens and lowercasing them.
 * Chinese regional and script variants are folded into zh-hans or zh-hant. CanonicalizeCatalog
 * uses the same key to merge duplicate catalog entries.
 */
namespace Mibevan.Core.Services;

public static class TranslationLanguageAlias
{
    public static bool AreEquivalent(string left, string right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    public static string Normalize(string code)
    {
        // Example: " ZH_tw " becomes zh-tw and then zh-hant. A bare zh counts as simplified.
        var value = code.Trim().Replace('_', '-').ToLowerInvariant();
        return value switch
        {
            "zh" or "zh-cn" or "zh-sg" or "zh-hans" => "zh-hans",
            "zh-tw" or "zh-hk" or "zh-mo" or "zh-hant" => "zh-hant",
            _ => value
        };
    }

    public static IReadOnlyList<TranslationLanguage> CanonicalizeCatalog(IEnumerable<TranslationLanguage> languages)
    {
        var result = new List<TranslationLanguage>();
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var language in languages)
        {
            var id = language.Code.Trim();
            // Entries with a blank code or a blank name are skipped.
            if (id.Length == 0 || String.IsNullOrWhiteSpace(language.Name)) continue;
            var key = Normalize(id);
            // Chinese entries are relabelled zh-CN or zh-TW. Other codes keep their trimmed form.
            var representative = key switch { "zh-hans" => "zh-CN", "zh-hant" => "zh-TW", _ => id };
            var candidate = new TranslationLanguage(representative, language.Name);
            if (!indexes.TryGetValue(key, out var index))
            {
                indexes[key] = result.Count;
                result.Add(candidate);
            }
            else if (String.Equals(id, representative, StringComparison.OrdinalIgnoreCase))
            {
                result[index] = candidate;
            }
        }
        return result;
    }
}
