/*
 * Shared serializer settings: camelCase names, indented output, nulls omitted and enums written as
 * camelCase strings. RecognitionLanguage is still handled by its own converter because that
 * converter is listed before the general enum converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mibevan.Core.Serialization;

public static class MibevanJson {
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions() {
        return new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = {
                new RecognitionLanguageJsonConverter(),
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
            }
        };
    }
}
