/*
 * Builds normalized email keys with an optional lane suffix and finds users by them, trying the
 * lanes in an order that depends on the kind of sign-in. NormalizeEmailBase produces the base key
 * and ComposeNormalizedEmail appends the lane suffix. The lookups query UserManager.Users both for
 * suffixed keys and for unsuffixed rows whose EmailUniquenessLane is set. Email workflows reuse
 * the non-mobile sign-in order.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Domain.Enums;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Mobile operator sign-in and admin forgot-password use a lane suffix on the stored email so they
/// do not collide with administrator accounts that share the same primary (HQ) address.
/// </summary>
internal static class UserEmailIdentityHelper
{
    /// <summary>Base normalized email without a unique lane suffix.</summary>
    public static string NormalizeEmailBase(ILookupNormalizer normalizer, string email)
    {
        // Trimming first keeps surrounding spaces out of the key. If the normalizer returns null
        // or empty, the trimmed value upper-cased with the invariant culture is used instead.
        var trimmed = email.Trim();
        var normalized = normalizer.NormalizeEmail(trimmed);
        return string.IsNullOrEmpty(normalized)
            ? trimmed.ToUpperInvariant()
            : normalized;
    }

    public static string ComposeNormalizedEmail(string normalizedBase, byte lane)
    {
        return lane switch
        {
            StoredUserEmailLane.Administrator => normalizedBase + "|A",
            StoredUserEmailLane.Operator => normalizedBase + "|O",
            _ => normalizedBase,
        };
    }

    /// <summary>
    /// Prefers the row stored under the "|O" suffixed key, then falls back to an unsuffixed row
    /// marked with the Operator lane.
    /// </summary>
    private static async Task<ApplicationUser?> FindOperatorLaneUserAsync(
        UserManager<ApplicationUser> userManager,
        string normalizedBase,
        CancellationToken cancellationToken)
    {
        var suffixed = ComposeNormalizedEmail(normalizedBase, StoredUserEmailLane.Operator);
        return await userManager.Users
                .FirstOrDefaultAsync(u => u.NormalizedEmail == suffixed, cancellationToken)
                .ConfigureAwait(false) is { } byNew
            ? byNew
            : await userManager.Users
                .FirstOrDefaultAsync(
                    u => u.NormalizedEmail == normalizedBase && u.EmailUniquenessLane == StoredUserEmailLane.Operator,
                    cancellationToken)
                .ConfigureAwait(false);
    }

    public static async Task<ApplicationUser?> FindUserForSignInAsync(
        UserManager<ApplicationUser> userManager,
        ILookupNormalizer normalizer,
        string email,
        bool isMobileLogin,
        CancellationToken cancellationToken = default)
    {
        var norm = NormalizeEmailBase(normalizer, email);
        // Mobile order: the operator lane first, then an unsuffixed row with lane 0, then the
        // administrator "|A" key.
        if (isMobileLogin)
        {
            var operatorUser = await FindOperatorLaneUserAsync(userManager, norm, cancellationToken).ConfigureAwait(false);
            if (operatorUser is not null)
                return operatorUser;

            return await userManager.Users
                .FirstOrDefaultAsync(u => u.NormalizedEmail == norm && u.EmailUniquenessLane == 0, cancellationToken)
                .ConfigureAwait(false)
                   ??
                   await userManager.Users
                       .FirstOrDefaultAsync(
                           u => u.NormalizedEmail == ComposeNormalizedEmail(norm, StoredUserEmailLane.Administrator),
                           cancellationToken)
                       .ConfigureAwait(false);
        }

        // The non-mobile order reverses the mobile one: the administrator key first, then lane 0,
        // then the operator lane lookup.
        var byAdminLane = await userManager.Users
            .FirstOrDefaultAsync(
                u => u.NormalizedEmail == ComposeNormalizedEmail(norm, StoredUserEmailLane.Administrator),
                cancellationToken)
            .ConfigureAwait(false);
        if (byAdminLane is not null)
            return byAdminLane;
        var byNorm = await userManager.Users
            .FirstOrDefaultAsync(
                u => u.NormalizedEmail == norm && u.EmailUniquenessLane == 0,
                cancellationToken)
            .ConfigureAwait(false);
        if (byNorm is not null)
            return byNorm;
        return await FindOperatorLaneUserAsync(userManager, norm, cancellationToken).ConfigureAwait(false);
    }

    public static Task<ApplicationUser?> FindUserForEmailWorkflowAsync(
        UserManager<ApplicationUser> userManager,
        ILookupNormalizer normalizer,
        string email,
        CancellationToken cancellationToken = default)
    {
        // Password and similar email flows resolve users exactly as a non-mobile sign-in does.
        return FindUserForSignInAsync(userManager, normalizer, email, isMobileLogin: false, cancellationToken);
    }
}
