// Stand-in for the ZymLabs.NSwag.FluentValidation package, which NuGet does not serve here.
// OpenApiExtensions.ConfigureForFluentValidation names this type as a parameter and does nothing
// with it, so the type is all that is needed.
namespace ZymLabs.NSwag.FluentValidation;

public class FluentValidationSchemaProcessor
{
}
