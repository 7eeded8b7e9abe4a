using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Observability;

/// <summary>
/// Base controller for observability endpoints (Jobs, Login history, etc.).
/// All controllers extending this class are tagged with the "Observability" group in OpenAPI documentation.
/// </summary>
[ObservabilityApi]
[ApiVersionNeutral] // Version-neutral: works with any URL version (v1, v2, etc.) or no version in URL
public abstract class ObservabilityBaseController : BaseApiController;
