/*
 * Maps RecognitionLanguage to and from the fixed codes ja, en, zh and ko instead of enum names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Mibevan.Core.Models;

namespace Mibevan.Core.Serialization;

public sealed class RecognitionLanguageJsonConverter : JsonConverter<RecognitionLanguage> {
    public override RecognitionLanguage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Any string other than these four, including a JSON null, throws JsonException, so an
        // unknown code fails the whole deserialization instead of falling back to a default.
        return reader.GetString() switch {
            "ja" => RecognitionLanguage.Japanese,
            "en" => RecognitionLanguage.English,
            "zh" => RecognitionLanguage.Chinese,
            "ko" => RecognitionLanguage.Korean,
            var value => throw new JsonException($"Unsupported recognition language: {value}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        RecognitionLanguage value,
        JsonSerializerOptions options)
    {
        // Any enum value outside the four named ones, such as an out-of-range cast, throws instead
        // of writing a code.
        writer.WriteStringValue(value switch {
            RecognitionLanguage.Japanese => "ja",
            RecognitionLanguage.English => "en",
            RecognitionLanguage.Chinese => "zh",
            RecognitionLanguage.Korean => "ko",
            _ => throw new JsonException($"Unsupported recognition language: {value}")
        });
    }
}
