/*
 * Shared operator checks for the push notification handlers: one method works out which operator
 * the caller belongs to, and the other rejects a non-admin touching another operator's
 * integration. Handlers call the resolver first and pass its result to the ownership check.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>Resolves operator access for push notification integration handlers.</summary>
internal static class PushNotificationOperatorAccess
{
    public static async Task<Guid> ResolveCurrentUserOperatorIdAsync(
        ICurrentUser currentUser,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        // The operator claim is preferred; the user service is queried only when the claim is null
        // or empty.
        var operatorIdStr = currentUser.GetOperatorId();
        if (string.IsNullOrEmpty(operatorIdStr))
        {
            var userId = currentUser.GetUserId();
            var userDetails = await userService.GetAsync(userId.ToString(), cancellationToken);
            operatorIdStr = userDetails.OperatorId;
        }

        // A claim of only spaces skips the lookup above and then fails here, as does any value
        // that does not parse as a Guid.
        if (string.IsNullOrWhiteSpace(operatorIdStr) || !Guid.TryParse(operatorIdStr, out var operatorId))
        {
            throw new UnauthorizedException(
                "Operator ID not found. Please ensure your user account is associated with an operator, " +
                "or if you are an administrator, specify the operatorId in the request.");
        }

        return operatorId;
    }

    public static void EnsureNonAdminOwnsIntegration(
        ICurrentUser currentUser,
        Guid resolvedOperatorId,
        PushNotificationIntegration integration)
    {
        // Admins return without any comparison of operators.
        if (currentUser.IsInRole("Admin"))
        {
            return;
        }

        if (integration.OperatorId != resolvedOperatorId)
        {
            throw new UnauthorizedException("You can only access push notification integrations for your operator.");
        }
    }
}
