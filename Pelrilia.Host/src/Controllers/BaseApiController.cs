/*
 * Gives every API controller a versioned route and a MediatR sender that is resolved on first use,
 * plus helpers that send a request and wrap the outcome in an ApiResponse with a success message.
 * A request with a result answers 200 with that result. A request without one answers 200 with
 * only the message. A create request answers 201 with the new id. BaseApiConvention documents 200,
 * 400 and 401 responses for actions whose names start with Search or Register.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.Response;

namespace Pelrilia.Host.Controllers;

/// <summary>
/// Base of every controller: its route, MediatR, and helpers that send a request and wrap its
/// result in an ApiResponse. Errors are thrown on and answered by the exception middleware.
/// </summary>
[ApiController]
[Route("api/v{version:apiVersion}/[controller]")]
public abstract class BaseApiController : ControllerBase
{
    /// <summary>
    /// Cached on the controller instance, which ASP.NET Core creates for each request, so there is
    /// one lookup per request at most.
    /// </summary>
    private ISender? _mediator;

    /// <summary>
    /// Resolved from the request's services instead of being injected, so derived controllers need
    /// no constructor for it. GetRequiredService throws if ISender is not registered.
    /// </summary>
    protected ISender Mediator => _mediator ??= HttpContext.RequestServices.GetRequiredService<ISender>();

    protected async Task<IActionResult> ExecuteTypedRequestAsync<TRequest, TResponse>(TRequest request, string successMessage, CancellationToken cancellationToken = default)
        where TRequest : IRequest<TResponse>
    {
        var result = await Mediator.Send(request, cancellationToken);
        return Ok(ApiResponse<TResponse>.Success(result, successMessage));
    }

    /// <summary>
    /// Lets callers leave out the type arguments. The response type is inferred from
    /// IRequest&lt;TResponse&gt;, and the request is passed on typed as that interface.
    /// </summary>
    protected Task<IActionResult> ExecuteTypedRequestAsync<TResponse>(IRequest<TResponse> request, string successMessage, CancellationToken cancellationToken = default) =>
        ExecuteTypedRequestAsync<IRequest<TResponse>, TResponse>(request, successMessage, cancellationToken);

    protected async Task<IActionResult> ExecuteRequestAsync<TRequest>(TRequest request, string successMessage, CancellationToken cancellationToken = default)
        where TRequest : IRequest
    {
        await Mediator.Send(request, cancellationToken);
        return Ok(ApiResponse.Success(successMessage));
    }

    /// <summary>
    /// Answers 201 with the id inside the ApiResponse body. No Location header is set.
    /// </summary>
    protected async Task<IActionResult> ExecuteCreateRequestAsync<TRequest>(TRequest request, string successMessage)
        where TRequest : IRequest<Guid>
    {
        var id = await Mediator.Send(request);
        return StatusCode(StatusCodes.Status201Created, ApiResponse<Guid>.Success(id, successMessage));
    }

    /// <summary>
    /// Wraps a value in an ApiResponse with the message; a value that already is one goes as is.
    /// </summary>
    protected IActionResult Ok(object? value, string message) =>
        base.Ok(value is ApiResponse response ? response : ApiResponse<object?>.Success(value, message));
}

public static class BaseApiConvention
{
    /// <summary>
    /// A prefix name match applies this convention to actions named Search, SearchAsync,
    /// SearchUsers and so on. The parameter attributes accept any name and type.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ApiConventionNameMatch(ApiConventionNameMatchBehavior.Prefix)]
    public static void Search(
        [ApiConventionNameMatch(ApiConventionNameMatchBehavior.Any)]
        [ApiConventionTypeMatch(ApiConventionTypeMatchBehavior.Any)]
        object request)
    {
    }

    /// <summary>
    /// The same three documented responses, for actions whose names start with Register.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ApiConventionNameMatch(ApiConventionNameMatchBehavior.Prefix)]
    public static void Register(
        [ApiConventionNameMatch(ApiConventionNameMatchBehavior.Any)]
        [ApiConventionTypeMatch(ApiConventionTypeMatchBehavior.Any)]
        object request)
    {
    }
}
