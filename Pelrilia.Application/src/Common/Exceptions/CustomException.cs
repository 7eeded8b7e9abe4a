/*
 * Exception types that carry an HTTP status code and an optional list of error messages. NotFound,
 * Unauthorized, Forbidden and Conflict each fix one status and pass no error list.
 * InternalServerException is the only subclass that forwards a list.
 */
using System.Net;

namespace Pelrilia.Application.Common.Exceptions;

/// <summary>
/// Base of the exceptions that the API turns into an ApiResponse with their status code.
/// </summary>
public class CustomException : Exception
{
    public List<string>? ErrorMessages { get; }

    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// When no status is given the code is 500, the same as InternalServerException. When errors is
    /// omitted, ErrorMessages stays null, so readers must allow for null as well as an empty list.
    /// </summary>
    public CustomException(string message, List<string>? errors = default, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        : base(message)
    {
        ErrorMessages = errors;
        StatusCode = statusCode;
    }
}

public class NotFoundException : CustomException
{
    public NotFoundException(string message)
        : base(message, null, HttpStatusCode.NotFound)
    {
    }
}

public class UnauthorizedException : CustomException
{
    public UnauthorizedException(string message)
        : base(message, null, HttpStatusCode.Unauthorized)
    {
    }
}

public class ForbiddenException : CustomException
{
    public ForbiddenException(string message)
        : base(message, null, HttpStatusCode.Forbidden)
    {
    }
}

public class ConflictException : CustomException
{
    public ConflictException(string message)
        : base(message, null, HttpStatusCode.Conflict)
    {
    }
}

public class InternalServerException : CustomException
{
    public InternalServerException(string message, List<string>? errors = default)
        : base(message, errors, HttpStatusCode.InternalServerError)
    {
    }
}
