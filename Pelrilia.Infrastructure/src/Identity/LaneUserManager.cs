/*
 * Extends UserManager so that each time it recomputes NormalizedEmail, the user's
 * EmailUniquenessLane is folded back into the stored value through UserEmailIdentityHelper.
 * Without this, the base call would overwrite the lane form with the plain normalized email.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Keeps the lane suffix (UserEmailIdentityHelper) on NormalizedEmail, which UserManager renews
/// on every create and update.
/// </summary>
internal class LaneUserManager : UserManager<ApplicationUser>
{
    public LaneUserManager(
        IUserStore<ApplicationUser> store,
        IOptions<IdentityOptions> optionsAccessor,
        IPasswordHasher<ApplicationUser> passwordHasher,
        IEnumerable<IUserValidator<ApplicationUser>> userValidators,
        IEnumerable<IPasswordValidator<ApplicationUser>> passwordValidators,
        ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors,
        IServiceProvider services,
        ILogger<UserManager<ApplicationUser>> logger)
        : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
    {
    }

    public override async Task UpdateNormalizedEmailAsync(ApplicationUser user)
    {
        // The base call normalizes Email; EmailUniquenessLane must already hold the wanted lane
        // when this runs.
        await base.UpdateNormalizedEmailAsync(user);
        // A user with no email keeps a null NormalizedEmail.
        if (user.NormalizedEmail is not null)
        {
            user.NormalizedEmail = UserEmailIdentityHelper.ComposeNormalizedEmail(user.NormalizedEmail, user.EmailUniquenessLane);
        }
    }
}
