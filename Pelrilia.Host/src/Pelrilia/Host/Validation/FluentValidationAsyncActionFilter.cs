/*
 * Runs before each MVC action to validate its arguments with FluentValidation. It first copies the
 * route "id" into an UpdateUserRequest whose Id is empty. Then it looks up an IValidator<T> in the
 * request's services for each argument and merges all error messages by key. If any check fails,
 * it returns a 400 ValidationProblemDetails and the action never runs.
 */
using Pelrilia.Application.Identity.Users;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Pelrilia.Host.Validation;

public sealed class FluentValidationAsyncActionFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(
        ActionExecutingContext context,
        ActionExecutionDelegate next)
    {
        // With no arguments there is nothing to validate, so the action runs directly.
        if (context.ActionArguments.Count == 0)
        {
            await next();
            return;
        }

        // The route id fills the body Id only when that Id is empty, so a body Id takes
        // precedence. Validators that require Id see the route value.
        if (context.ActionArguments.Values.FirstOrDefault(v => v is UpdateUserRequest) is UpdateUserRequest updateUserRequest
            && string.IsNullOrEmpty(updateUserRequest.Id)
            && context.RouteData.Values.TryGetValue("id", out var routeId))
        {
            updateUserRequest.Id = routeId?.ToString() ?? string.Empty;
        }

        var failures = new Dictionary<string, string[]>(StringComparer.Ordinal);

        foreach (var actionArgument in context.ActionArguments)
        {
            if (actionArgument.Value is null || actionArgument.Value is CancellationToken)
            {
                continue;
            }

            var argumentType = actionArgument.Value.GetType();
            // The lookup uses the argument's runtime type, so a validator registered only for a
            // base type or interface is not found.
            var validatorType = typeof(IValidator<>).MakeGenericType(argumentType);

            if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
            {
                continue;
            }

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                context.HttpContext.RequestAborted);
            // Validation stops when the client disconnects or after 60 seconds, whichever happens
            // first.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(60));

            var validationResult = await validator.ValidateAsync(
                new ValidationContext<object>(actionArgument.Value),
                linkedCts.Token);

            if (validationResult.IsValid)
            {
                continue;
            }

            foreach (var error in validationResult.Errors)
            {
                // For argument "request", an error on "Email" gets the key "request.Email". An
                // error with no property name gets just "request".
                var errorKey = string.IsNullOrWhiteSpace(error.PropertyName)
                    ? actionArgument.Key
                    : $"{actionArgument.Key}.{error.PropertyName}";

                if (failures.TryGetValue(errorKey, out var existingMessages))
                {
                    // A repeated key keeps its earlier messages and appends the new one.
                    failures[errorKey] = [.. existingMessages, error.ErrorMessage];
                }
                else
                {
                    failures[errorKey] = [error.ErrorMessage];
                }
            }
        }

        if (failures.Count > 0)
        {
            // Setting Result without calling next skips the action.
            context.Result = new BadRequestObjectResult(new ValidationProblemDetails(failures));
            return;
        }

        await next();
    }
}
