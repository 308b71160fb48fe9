/*
 * Builds the shared JSON settings: Web defaults (camelCase, case-insensitive reading) plus a
 * string enum converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sdwan.Shared.Protocol;

public static class SdwanJsonSerializerOptions
{
    public static JsonSerializerOptions Default { get; } = Create();

    public static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Apply(options);
        return options;
    }

    public static void Apply(JsonSerializerOptions options)
    {
        // The check stops a second converter being added when Apply runs twice or on options that
        // already have one.
        if (!options.Converters.Any(static converter => converter is JsonStringEnumConverter))
        {
            options.Converters.Add(new JsonStringEnumConverter());
        }
    }
}
