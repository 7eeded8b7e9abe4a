using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Users;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Shared authorization helpers for document integration queries and commands.
/// Users without the Admin role are scoped to their assigned operator only.
/// </summary>
public static class DocumentIntegrationOperatorAccess
{
    /// <summary>
    /// Resolves the operator ID for the current user. Users without an operator ID
    /// on the current user are resolved from their user profile.
    /// </summary>
    public static async Task<Guid> ResolveCurrentUserOperatorIdAsync(
        ICurrentUser currentUser,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        // The operator ID on the current user takes precedence; the user profile is read only when
        // it is null or empty.
        var operatorIdStr = currentUser.GetOperatorId();
        if (string.IsNullOrEmpty(operatorIdStr))
        {
            var userDetails = await userService.GetAsync(currentUser.GetUserId().ToString(), cancellationToken);
            operatorIdStr = userDetails.OperatorId;
        }

        // A blank or non-GUID value fails here as unauthorized rather than as a parse error, so
        // callers never see Guid.Empty from a failed parse.
        if (string.IsNullOrWhiteSpace(operatorIdStr) || !Guid.TryParse(operatorIdStr, out var operatorId))
        {
            throw new UnauthorizedException("Operator ID not found. Please ensure your user account is associated with an operator.");
        }

        return operatorId;
    }

    /// <summary>
    /// Admins pass for any integration; everyone else must match the resolved operator ID exactly,
    /// or an UnauthorizedException is thrown.
    /// </summary>
    public static void EnsureNonAdminOwnsIntegration(ICurrentUser currentUser, Guid resolvedOperatorId, DocumentIntegration integration)
    {
        if (currentUser.IsInRole("Admin"))
        {
            return;
        }

        if (integration.OperatorId != resolvedOperatorId)
        {
            throw new UnauthorizedException("You can only access document integrations for your operator.");
        }
    }
}
