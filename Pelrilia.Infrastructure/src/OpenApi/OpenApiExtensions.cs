using NSwag;
using NJsonSchema;

namespace Pelrilia.Infrastructure.OpenApi;

public static class OpenApiExtensions
{
    // ============================================================
    // SCHEMA CONFIGURATION
    // ============================================================

    /// <summary>
    /// No-op; no NodaTime types are configured.
    /// </summary>
    public static void ConfigureForNodaTime(this OpenApiDocument document)
    {
    }

    /// <summary>
    /// Configure schema for standard .NET TimeSpan fields
    /// </summary>
    public static void ConfigureForTimeSpan(this OpenApiDocument document)
    {
        document.AddTimeSpanTypeMapper();
    }

    /// <summary>
    /// No-op; the document is not changed for FluentValidation rules.
    /// </summary>
    public static void ConfigureForFluentValidation(
        this OpenApiDocument document,
        ZymLabs.NSwag.FluentValidation.FluentValidationSchemaProcessor processor)
    {
    }

    // ============================================================
    // TYPE MAPPING FOR STANDARD TIMESPAN
    // ============================================================

    /// <summary>
    /// Add time-span mapping for standard .NET TimeSpan fields
    /// </summary>
    public static void AddTimeSpanTypeMapper(this OpenApiDocument document)
    {
        // Definitions whose schema is not a string with format "time-span" are untouched.
        if (document.Definitions != null)
        {
            foreach (var definition in document.Definitions)
            {
                if (definition.Value.Type == JsonObjectType.String && definition.Value.Format == "time-span")
                {
                    definition.Value.Type = JsonObjectType.String;
                    // Marks time-span schemas nullable in the description even where the property
                    // is not.
                    definition.Value.IsNullableRaw = true;
                    // Accepts "h:mm", "hh:mm:ss" and an optional fraction of up to nine digits;
                    // the unescaped dot matches any character.
                    definition.Value.Pattern = @"^([0-9]{1}|(?:0[0-9]|1[0-9]|2[0-3])+):([0-5]?[0-9])(?::([0-5]?[0-9])(?:.(\d{1,9}))?)?$";
                    // Example value means two hours.
                    definition.Value.Example = "02:00:00";
                }
            }
        }
    }
}
