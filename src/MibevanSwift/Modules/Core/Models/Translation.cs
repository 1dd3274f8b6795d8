/*
 * Models translation results and their source, and derives a versioned fingerprint of the source
 * text. A stored translation uses that fingerprint to detect that its transcript's effective text
 * has changed, since RequiresRetranslation compares the stored value with a fresh one computed
 * from TranscriptItem.EffectiveText.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mibevan.Core.Models;

public sealed class TranscriptTranslationSource {
    public List<Guid> SourceTranscriptIDs { get; set; } = [];
    public bool IsPassThrough { get; set; }
    public string SourceText { get; set; } = "";
    public string SourceTextFingerprint { get; set; } = "";
    public string SourceLanguageCode { get; set; } = "";
    public string Provider { get; set; } = "";
    public string? ReuseToken { get; set; }
}

public static class TranslationSourceFingerprint {
    private const string Prefix = "sha256-nfc-v1:";

    public static string Create(string text) {
        // Normalizing to NFC first makes composed and decomposed forms of the same characters hash
        // alike. The prefix is kept with the lowercase hex digest, so fingerprints made with a
        // different prefix never compare equal.
        var normalized = text.Normalize(NormalizationForm.FormC);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Prefix + Convert.ToHexStringLower(hash);
    }
}

public sealed class TranscriptTranslation {
    public Guid Id { get; set; }
    public Guid TranscriptID { get; set; }
    public string SourceTextFingerprint { get; set; } = "";
    public string? SourceLanguage { get; set; }
    public string TargetLanguage { get; set; } = "";
    public string Text { get; set; } = "";
    public string Provider { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }

    public bool RequiresRetranslation(TranscriptItem transcript) {
        // True when the translation belongs to another transcript or the effective text has
        // changed. Because EffectiveText prefers the edited text and compacts translated text, an
        // edit triggers it but blank-line or edge-whitespace changes in a translated transcript do
        // not.
        return transcript.Id != TranscriptID ||
               SourceTextFingerprint !=
                   TranslationSourceFingerprint.Create(transcript.EffectiveText);
    }
}

public sealed class TranslationSessionMetadata {
    public string TargetLanguageCode { get; set; } = "";
    public string TargetLanguageName { get; set; } = "";
    public Guid SourceSessionID { get; set; }
    public Guid ArtifactOwnerSessionID { get; set; }
    public string Provider { get; set; } = "";
    public string SourceRevisionFingerprint { get; set; } = "";
    public TranslationGenerationState GenerationState { get; set; }
    public DateTimeOffset? GeneratedAt { get; set; }
    public int? BlockSegmentationVersion { get; set; }
}
