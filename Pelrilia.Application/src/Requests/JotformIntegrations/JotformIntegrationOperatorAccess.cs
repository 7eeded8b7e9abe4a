/*
 * Works out which operator the signed-in user acts for and guards Jotform integrations by
 * operator. The ID comes from the current user first and otherwise from the stored user record.
 * EnsureNonAdminOwnsIntegration takes that resolved Guid, lets any Admin through, and rejects an
 * integration whose OperatorId differs.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.JotformIntegrations;

internal static class JotformIntegrationOperatorAccess
{
    public static async Task<Guid> ResolveCurrentUserOperatorIdAsync(ICurrentUser currentUser, IUserService userService, CancellationToken cancellationToken)
    {
        var operatorId = currentUser.GetOperatorId();
        if (string.IsNullOrEmpty(operatorId))
        {
            operatorId = (await userService.GetAsync(currentUser.GetUserId().ToString(), cancellationToken)).OperatorId;
        }

        // A missing or non-Guid value, such as "abc", ends in UnauthorizedException rather than a
        // format error.
        if (string.IsNullOrWhiteSpace(operatorId) || !Guid.TryParse(operatorId, out var resolved))
        {
            throw new UnauthorizedException("Operator ID not found. Please ensure your user account is associated with an operator.");
        }

        return resolved;
    }

    public static void EnsureNonAdminOwnsIntegration(ICurrentUser currentUser, Guid resolvedOperatorId, JotformIntegration integration)
    {
        if (currentUser.IsInRole("Admin"))
        {
            return;
        }

        if (integration.OperatorId != resolvedOperatorId)
        {
            throw new UnauthorizedException("You can only access Jotform integrations for your operator.");
        }
    }
}
