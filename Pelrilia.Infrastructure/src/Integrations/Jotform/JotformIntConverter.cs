/*
 * Reads a Jotform count given as a JSON number or a numeric string. An empty string, null or
 * anything else becomes null. The count is written back as a number or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrilia.Infrastructure.Integrations.Jotform;

/// <summary>
/// Jotform sends counts as numbers or as numeric strings ("" or null when unset).
/// </summary>
public sealed class JotformIntConverter : JsonConverter<int?>
{
    /// <summary>
    /// Makes JSON null reach Read, where the default arm returns null. For example, "12" gives 12
    /// and "" gives null.
    /// </summary>
    public override bool HandleNull => true;

    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt32(),
            JsonTokenType.String => int.TryParse(reader.GetString(), out var n) ? n : null,
            _ => null
        };

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } v) writer.WriteNumberValue(v);
        else writer.WriteNullValue();
    }
}
