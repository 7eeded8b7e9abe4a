/*
 * Serves read-only audit queries over recorded logins: a filtered, paged list, the same list
 * scoped to one user, a statistics summary, and four lookups of distinct device types, platforms,
 * browsers and countries. Each action wraps its input in an application request and passes it,
 * with a success message, to the inherited ExecuteTypedRequestAsync, typed to the DTO named in the
 * 200 response. Both list actions share GetLoginHistoryRequest and
 * PaginationResponse<LoginHistoryDto>, differing only in where UserId comes from. Every action
 * carries [Authorize] alone, so any authenticated caller can reach it, with no permission
 * attribute like those on the jobs endpoints.
 */
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.LoginHistory;
using Microsoft.AspNetCore.Authorization;

namespace Pelrilia.Host.Controllers.Observability;

/// <summary>
/// Login history endpoints for auditing user logins.
/// </summary>
public class LoginHistoryController : ObservabilityBaseController
{
    [HttpGet("list")]
    [Authorize]
    [OpenApiOperation("Get login history with filtering and pagination.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<PaginationResponse<LoginHistoryDto>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetLoginHistory([FromQuery] GetLoginHistoryRequest request)
    {
        // All filter and paging fields, including UserId if the caller supplies it, are bound from
        // the query string and passed on unchanged.
        return ExecuteTypedRequestAsync<GetLoginHistoryRequest, PaginationResponse<LoginHistoryDto>>(request, "Login history retrieved successfully.");
    }

    [HttpGet("users/{userId}")]
    [Authorize]
    [OpenApiOperation("Get login history for a specific user.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<PaginationResponse<LoginHistoryDto>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 404)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetUserLoginHistory(string userId, [FromQuery] GetLoginHistoryRequest request)
    {
        // The route value overwrites any UserId bound from the query. For example, GET
        // users/abc?UserId=xyz returns history for abc, while the other query filters and paging
        // still apply.
        request.UserId = userId;
        return ExecuteTypedRequestAsync<GetLoginHistoryRequest, PaginationResponse<LoginHistoryDto>>(request, "User login history retrieved successfully.");
    }

    [HttpGet("stats")]
    [Authorize]
    [OpenApiOperation("Get login statistics summary.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<LoginStatsDto>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetLoginStats()
    {
        // The statistics request carries no fields, so its type alone picks the operation, and the
        // caller cannot filter or page it.
        return ExecuteTypedRequestAsync<GetLoginStatsRequest, LoginStatsDto>(new GetLoginStatsRequest(), "Login statistics retrieved successfully.");
    }

    [HttpGet("devices")]
    [Authorize]
    [OpenApiOperation("Get unique device types from login history.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetDeviceTypes()
    {
        // Like the other lookups below, this action takes no parameters and returns a plain
        // List<string> rather than a paged response.
        return ExecuteTypedRequestAsync<GetDeviceTypesRequest, List<string>>(new GetDeviceTypesRequest(), "Device types retrieved successfully.");
    }

    [HttpGet("platforms")]
    [Authorize]
    [OpenApiOperation("Get unique platforms from login history.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetPlatforms()
    {
        // This follows the same empty-request pattern, and only the request type distinguishes it
        // from the sibling lookups.
        return ExecuteTypedRequestAsync<GetPlatformsRequest, List<string>>(new GetPlatformsRequest(), "Platforms retrieved successfully.");
    }

    [HttpGet("browsers")]
    [Authorize]
    [OpenApiOperation("Get unique browsers from login history.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetBrowsers()
    {
        // This follows the same pattern as the device and platform lookups, with its own request
        // type selecting browsers.
        return ExecuteTypedRequestAsync<GetBrowsersRequest, List<string>>(new GetBrowsersRequest(), "Browsers retrieved successfully.");
    }

    [HttpGet("countries")]
    [Authorize]
    [OpenApiOperation("Get unique countries from login history.", "")]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse<List<string>>), 200)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 401)]
    [ProducesResponseType(typeof(Pelrilia.Application.Common.Response.ApiResponse), 500)]
    public Task<IActionResult> GetCountries()
    {
        // This is the last of the four distinct-value lookups and follows the same empty-request
        // pattern, returning country strings.
        return ExecuteTypedRequestAsync<GetCountriesRequest, List<string>>(new GetCountriesRequest(), "Countries retrieved successfully.");
    }
}
