/*
 * Handles the account flows that need a code or a new secret: e-mail and phone confirmation,
 * password reset, password change and mailing a generated password. Users are loaded through
 * FindAsync, and each Identity result that is checked goes through ThrowIfFailed, so a failure
 * surfaces as a 400 CustomException listing the Identity errors. Confirmation and reset mails
 * carry a link from Link that holds an Identity token. They are branded with the user's
 * organization from GetOperatorAsync and queued by SendMail rather than sent inline.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Infrastructure.Common;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// E-mail confirmation, phone confirmation and passwords. Mails are queued as background jobs.
/// </summary>
internal partial class UserService
{
    public async Task<ConfirmEmailResponseDto> ConfirmEmailAsync(string userId, string code, string tenant, CancellationToken cancellationToken)
    {
        // The link's tenant is the request's tenant (CurrentTenant reads the "tenant" query value).
        var user = await FindAsync(userId, cancellationToken);
        // The code must be a token that GenerateEmailConfirmationTokenAsync produced for this same
        // user, otherwise this throws.
        ThrowIfFailed(await _userManager.ConfirmEmailAsync(user, code), "An error occurred while confirming E-Mail.");
        // RoleName is the user's first role only, or null when the user has none.
        return new ConfirmEmailResponseDto
        {
            Message = string.Format(_localizer["Account Confirmed for E-Mail {0}."], user.Email),
            RoleName = await GetRoleNameAsync(user)
        };
    }

    public async Task<string> ResendVerificationEmailAsync(ResendVerificationEmailRequest request, string origin, CancellationToken cancellationToken)
    {
        var user = await UserEmailIdentityHelper.FindUserForEmailWorkflowAsync(_userManager, _normalizer, request.Email, cancellationToken);
        // Nothing is sent when no user is found or the address is already confirmed, and the reply
        // below is the same in every case.
        if (user is { EmailConfirmed: false })
        {
            await SendConfirmationEmailAsync(user, origin);
        }

        return _localizer["If the account exists and is not verified yet, a new verification e-mail has been sent."];
    }

    public async Task<string> ConfirmPhoneNumberAsync(string userId, string code)
    {
        var user = await FindAsync(userId, CancellationToken.None);
        // Without a stored number there is nothing to confirm the code against, so this is
        // reported as not found.
        if (string.IsNullOrEmpty(user.PhoneNumber))
        {
            throw new NotFoundException(_localizer["User has no phone number."]);
        }

        // Passing the stored number back with the code verifies the code for that number, and
        // Identity then marks the number as confirmed.
        ThrowIfFailed(await _userManager.ChangePhoneNumberAsync(user, user.PhoneNumber, code), "An error occurred while confirming Mobile Phone.");
        return string.Format(_localizer["Account Confirmed for Phone Number {0}."], user.PhoneNumber);
    }

    /// <summary>
    /// AccountType "operator" looks the e-mail up in the operator lane first; otherwise the admin
    /// lane comes first, as at sign-in.
    /// </summary>
    public async Task<ForgotPasswordResponseDto> ForgotPasswordAsync(ForgotPasswordRequest request, string origin)
    {
        bool operatorLane = string.Equals(request.AccountType, "operator", StringComparison.OrdinalIgnoreCase);
        // Unlike the resend flow, an unknown address throws NotFound here.
        var user = await UserEmailIdentityHelper.FindUserForSignInAsync(_userManager, _normalizer, request.Email, operatorLane)
            ?? throw new NotFoundException(_localizer["User Not Found."]);
        var model = new PasswordResetEmailModel
        {
            FullName = $"{user.FirstName} {user.LastName}",
            Email = user.Email,
            ResetUrl = Link(origin, "reset-password", user.Id, await _userManager.GeneratePasswordResetTokenAsync(user))
        };
        (model.OperatorName, model.OperatorLogoUrl) = await GetOperatorAsync(user.OperatorId);
        // The mail is only queued, so a sending failure does not reach this caller and the
        // response below is returned regardless.
        SendMail(user.Email!, _localizer["Reset Password"], _templateService.GenerateEmailTemplate("reset-password", model));
        return new ForgotPasswordResponseDto
        {
            Message = _localizer["Password Reset Mail has been sent to your authorized Email."],
            RoleName = await GetRoleNameAsync(user)
        };
    }

    public async Task<ResetPasswordResponseDto> ResetPasswordAsync(string userId, ResetPasswordRequest request)
    {
        var user = await FindAsync(userId, CancellationToken.None);
        // The token must come from GeneratePasswordResetTokenAsync for this user, and Identity
        // applies its password rules to the new password.
        ThrowIfFailed(await _userManager.ResetPasswordAsync(user, request.Token, request.Password), "An Error has occurred!");
        return new ResetPasswordResponseDto { Message = _localizer["Password Reset Successful!"], RoleName = await GetRoleNameAsync(user) };
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest request, string userId)
    {
        var user = await FindAsync(userId, CancellationToken.None);
        // The current password must match, otherwise Identity fails and this throws.
        ThrowIfFailed(await _userManager.ChangePasswordAsync(user, request.Password, request.NewPassword), "Change password failed");
    }

    /// <summary>
    /// Gives the user a new random password and mails it with the login details.
    /// </summary>
    public async Task<string> SendRandomPasswordEmailAsync(string userId, string origin, CancellationToken cancellationToken)
    {
        var user = await FindAsync(userId, cancellationToken);
        // Draws 12 characters from a 56-character alphabet that leaves out l, o, I, O, 0 and 1.
        string password = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);
        // The hash is set directly, so Identity's password validators do not run on the generated
        // value.
        user.PasswordHash = _passwordHasher.HashPassword(password);
        // Saves the new hash together with a fresh security stamp. If this fails, the exception
        // stops the method and nothing is mailed.
        ThrowIfFailed(await _userManager.UpdateSecurityStampAsync(user), "Update profile failed");
        var model = new LoginDetailsEmailModel
        {
            FullName = $"{user.FirstName} {user.LastName}",
            Email = user.Email,
            Password = password,
            LoginUrl = origin
        };
        (model.OperatorName, model.OperatorLogoUrl) = await GetOperatorAsync(user.OperatorId);
        // The plain password is sent to the user in this queued mail.
        SendMail(user.Email!, _localizer["Your login details"], _templateService.GenerateEmailTemplate("login-details", model));
        return string.Format(_localizer["A new password has been sent to {0}."], user.Email);
    }

    private async Task SendConfirmationEmailAsync(ApplicationUser user, string origin)
    {
        var model = new RegisterUserEmailModel
        {
            FullName = $"{user.FirstName} {user.LastName}",
            Email = user.Email,
            Url = Link(origin, "confirm-email", user.Id, await _userManager.GenerateEmailConfirmationTokenAsync(user))
        };
        (model.OperatorName, model.OperatorLogoUrl) = await GetOperatorAsync(user.OperatorId);
        SendMail(user.Email!, _localizer["Confirm Registration"], _templateService.GenerateEmailTemplate("email-confirmation", model));
    }

    /// <summary>A link to the users route with the tenant, user id and code as query values.</summary>
    private string Link(string origin, string route, string userId, string code) =>
        QueryHelpers.AddQueryString($"{origin}/api/v1/users/{route}", new Dictionary<string, string?>
        {
            ["tenant"] = _currentTenant.Id,
            [QueryStringKeys.UserId] = userId,
            [QueryStringKeys.Code] = code
        });

    /// <summary>
    /// Takes the first role Identity returns, so a user with several roles reports just one.
    /// </summary>
    private async Task<string?> GetRoleNameAsync(ApplicationUser user) =>
        (await _userManager.GetRolesAsync(user)).FirstOrDefault();

    private async Task<(string? Name, string? LogoUrl)> GetOperatorAsync(string? operatorId)
    {
        // A null or non-Guid OperatorId leaves the mail unbranded, with both values null.
        if (!Guid.TryParse(operatorId, out var id))
        {
            return default;
        }

        // Projects only the name and logo from Organizations, and a missing row also gives two
        // nulls.
        var op = await _db.Organizations.Where(o => o.Id == id).Select(o => new { o.Name, o.LogoUrl }).FirstOrDefaultAsync();
        return (op?.Name, op?.LogoUrl);
    }
}
