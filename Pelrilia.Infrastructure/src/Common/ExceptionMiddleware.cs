/*
 * Wraps the rest of the pipeline. When it throws before any response bytes are sent, this writes a
 * JSON error body with a matching status code, logging server errors with their exception and
 * other statuses as information.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Response;

namespace Pelrilia.Infrastructure.Common;

/// <summary>
/// Answers an exception thrown by a request with an ApiResponse: the CustomException family with
/// its own status code, anything else with 500.
/// </summary>
internal class ExceptionMiddleware : IMiddleware
{
    private readonly ILogger<ExceptionMiddleware> _logger;

    public ExceptionMiddleware(ILogger<ExceptionMiddleware> logger) => _logger = logger;

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // The exception filter skips responses that have already started; their status and headers
        // are already sent, so the exception propagates instead.
        try
        {
            await next(context);
        }
        catch (Exception exception) when (!context.Response.HasStarted)
        {
            var (status, response) = exception switch
            {
                CustomException e => (e.StatusCode, ApiResponse.Error(e.Message, e.ErrorMessages)),
                _ => (HttpStatusCode.InternalServerError, ApiResponse.Error(exception.Message))
            };

            // The check is keyed on the status, so a CustomException carrying 500 is also logged
            // as an error with its stack trace.
            if (status == HttpStatusCode.InternalServerError)
            {
                _logger.LogError(exception, "Request {Path} failed", context.Request.Path);
            }
            else
            {
                _logger.LogInformation("Request {Path} answered {Status}: {Message}", context.Request.Path, (int)status, exception.Message);
            }

            context.Response.StatusCode = (int)status;
            await context.Response.WriteAsJsonAsync(response);
        }
    }
}
