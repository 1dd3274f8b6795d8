/*
 * Holds the live translation settings and the live translation results for each transcript, plus a
 * helper that reduces a result list to one entry per source transcript.
 */
namespace Mibevan.Core.Models;

public sealed class RealtimeTranslationConfiguration {
    public bool IsEnabled { get; set; }
    public string TargetLanguageCode { get; set; } = "";
    public string TargetLanguageName { get; set; } = "";
    public bool IsVisible { get; set; } = true;
}

public sealed class RealtimeTranscriptTranslation {
    public Guid Id { get; set; }
    public Guid SourceTranscriptID { get; set; }
    public string SourceText { get; set; } = "";
    public string SourceTextFingerprint { get; set; } = "";
    public string SourceLanguageCode { get; set; } = "";
    public string TargetLanguageCode { get; set; } = "";
    public string Text { get; set; } = "";
    public string Provider { get; set; } = "";
    public bool IsPassThrough { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public static List<RealtimeTranscriptTranslation> OnePerTranscript(
        IEnumerable<RealtimeTranscriptTranslation> translations)
    {
        var seen = new HashSet<Guid>();
        var output = new List<RealtimeTranscriptTranslation>();
        // Pass-through entries are dropped, and sorting by creation time with Id as the tie-break
        // makes the choice deterministic. Only the first, earliest entry for each
        // SourceTranscriptID is kept, so entries created at t=1 and t=2 for one transcript keep
        // the t=1 one.
        foreach (var translation in translations
            .Where(value => !value.IsPassThrough)
            .OrderBy(value => value.CreatedAt)
            .ThenBy(value => value.Id))
        {
            if (seen.Add(translation.SourceTranscriptID)) {
                output.Add(translation);
            }
        }
        return output;
    }
}
