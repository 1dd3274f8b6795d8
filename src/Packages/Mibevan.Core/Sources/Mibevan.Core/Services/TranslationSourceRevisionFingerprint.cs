/*
 * Builds a versioned SHA-256 fingerprint over the source transcripts, taken in the order
 * TranslationSessionService.OrderedSource returns. A change to any listed field gives a different
 * string. Each item's fields are joined with U+001F and the items with newlines, and the result is
 * UTF-8 hashed to lowercase hex.
 */
namespace Mibevan.Core.Services;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Mibevan.Core.Models;

public static class TranslationSourceRevisionFingerprint
{
    private const string Prefix = "sha256-translation-source-v1:";

    public static string Create(IEnumerable<TranscriptItem> transcripts)
    {
        // Label and text are NFC-normalized and the colour is uppercased, so equal text in
        // different Unicode forms hashes the same. A null run id becomes empty, and the start time
        // counts only to the whole second.
        var input = string.Join("\n", TranslationSessionService.OrderedSource(transcripts).Select(item => string.Join(
            "\u001F",
            item.Id.ToString("D").ToLowerInvariant(),
            item.InputID.ToString("D").ToLowerInvariant(),
            item.RecordingID.ToString("D").ToLowerInvariant(),
            item.RecognitionRunID?.ToString("D").ToLowerInvariant() ?? "",
            RecognitionLanguageCode.ToContractCode(item.RecognitionLanguage),
            (item.Label ?? "").Normalize(NormalizationForm.FormC),
            (item.ColorHex ?? "").ToUpperInvariant(),
            FloorToWholeSecond(item.RecognitionStartedAt.ToUnixTimeMilliseconds()).ToString(CultureInfo.InvariantCulture),
            item.StartMilliseconds.ToString(CultureInfo.InvariantCulture),
            item.EndMilliseconds.ToString(CultureInfo.InvariantCulture),
            (item.EffectiveText ?? "").Normalize(NormalizationForm.FormC))));
        return Prefix + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    internal static long FloorToWholeSecond(long milliseconds)
    {
        // Floors toward negative infinity. For -1500 the remainder is 500, giving -2000, where a
        // plain % would leave -1000. For 1500 the result is 1000.
        var remainder = ((milliseconds % 1000) + 1000) % 1000;
        return milliseconds - remainder;
    }
}
