/*
 * Turns request content into deterministic GUIDs, so identical translation requests get the same
 * key. Formal and realtime requests are serialized to JSON, hashed with SHA-256, and the hex
 * digest goes to Create under a versioned scope. Create hashes again and shapes 16 bytes into a
 * version-5-style GUID.
 */
namespace Mibevan.Core.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mibevan.Core.Serialization;

public static class TranslationIdempotencyKey
{
    public static Guid Create(string scope, params string[] parts)
    {
        // The U+001F separator keeps part boundaries in the hashed input.
        var raw = string.Join("\u001f", new[] { scope }.Concat(parts));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw))[..16];
        // Forces the version nibble to 5.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
        // Forces the RFC 4122 variant bits (10xx).
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        return new Guid(hash, bigEndian: true);
    }

    public static Guid CreateFormal(
        Guid sourceSessionID,
        string targetLanguageCode,
        IReadOnlyList<FormalTranslationSegmentRequest> segments,
        IReadOnlyList<FormalTranslationReusableBlock> reusableBlocks)
    {
        // Changing property order, names or serializer options changes the bytes, and so every
        // key.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { sourceSessionID, targetLanguageCode, segments, reusableBlocks },
            MibevanJson.Options);
        return Create("formal-request-v1", Convert.ToHexStringLower(SHA256.HashData(payload)));
    }

    public static Guid CreateRealtime(
        Guid sourceTranscriptID,
        string sourceLanguageCode,
        string targetLanguageCode,
        string text,
        string sourceTextFingerprint)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sourceTranscriptID,
            sourceLanguageCode,
            targetLanguageCode,
            text,
            sourceTextFingerprint
        }, MibevanJson.Options);
        return Create("realtime-request-v1", Convert.ToHexStringLower(SHA256.HashData(payload)));
    }
}
