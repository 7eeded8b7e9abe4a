namespace Pelrilia.Host.Controllers.Publications;

/// <summary>
/// Shared base for publication controllers (bulletins, publication categories): the Publications
/// group and version-neutral routes.
/// </summary>
[PublicationsApi]
[ApiVersionNeutral]
public abstract class PublicationsBaseController : BaseApiController
{
}
