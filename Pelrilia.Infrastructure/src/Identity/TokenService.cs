/*
 * Signs users in with a password and renews expired access tokens. GetTokenAsync finds the user
 * and settles on at most one failure reason. It builds one LoginHistory row from the request's
 * device, browser and location data and saves that row on both failure and success. A request that
 * carries a device id also inserts or updates a UserMobileDeviceInfo row. Sign-in and refresh both
 * go through GenerateTokensAndUpdateUserAsync, which writes a signed HS256 JWT and stores a new
 * refresh token on the user. RefreshTokenAsync accepts an expired JWT only if its signature checks
 * out and the user's stored refresh token matches and has not expired.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Roles;
using Pelrilia.Application.Identity.Tokens;
using Pelrilia.Domain.Schema;
using Pelrilia.Infrastructure.Auth;
using Pelrilia.Shared.Authorization;
using UAParser;

namespace Pelrilia.Infrastructure.Identity;

/// <summary>
/// Signs users in: every attempt, good or bad, is written to LoginHistory, and a mobile sign-in
/// (one that names a device) records the device in UserMobileDeviceInfo.
/// </summary>
internal class TokenService : ITokenService
{
    /// <summary>
    /// One parser is shared by every instance and is built once from the UAParser library's default
    /// rules.
    /// </summary>
    private static readonly Parser UserAgentParser = Parser.GetDefault();
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly ILookupNormalizer _normalizer;
    private readonly IStringLocalizer<TokenService> _t;
    private readonly SecuritySettings _securitySettings;
    private readonly ITenantInfo _currentTenant;
    private readonly IRepository<LoginHistory> _loginHistory;
    private readonly IRepository<UserMobileDeviceInfo> _devices;
    private readonly IReadRepository<Operator> _operators;

    public TokenService(
        UserManager<ApplicationUser> userManager,
        RoleManager<ApplicationRole> roleManager,
        ILookupNormalizer normalizer,
        IStringLocalizer<TokenService> localizer,
        IOptions<SecuritySettings> securitySettings,
        ITenantInfo currentTenant,
        IRepository<LoginHistory> loginHistory,
        IRepository<UserMobileDeviceInfo> devices,
        IReadRepository<Operator> operators)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _normalizer = normalizer;
        _t = localizer;
        _securitySettings = securitySettings.Value;
        _currentTenant = currentTenant;
        _loginHistory = loginHistory;
        _devices = devices;
        _operators = operators;
    }

    public async Task<TokenResponse> GetTokenAsync(TokenRequest request, string ipAddress, CancellationToken cancellationToken)
    {
        // A non-blank DeviceId marks a mobile sign-in. The flag goes in the same argument position
        // where ForgotPasswordAsync passes its operator-lane flag, so it decides which e-mail lane
        // is searched first.
        bool isMobile = !string.IsNullOrWhiteSpace(request.DeviceId);
        var user = await UserEmailIdentityHelper.FindUserForSignInAsync(_userManager, _normalizer, request.Email, isMobile, cancellationToken);

        // The checks run in this order and the first that fails wins, so a wrong password on an
        // inactive account still reports "Invalid credentials.". CheckPasswordAsync is skipped
        // when no user was found. The strings are localizer keys: they are translated only when
        // thrown, and the history row keeps the untranslated key.
        string? failure = user is null || !await _userManager.CheckPasswordAsync(user, request.Password)
            ? "Invalid credentials."
            : !user.IsActive
                ? "User Not Active. Please contact the administrator."
                : _securitySettings.RequireConfirmedAccount && !user.EmailConfirmed
                    ? "E-Mail not confirmed."
                    : null;

        // With no user agent, the history row gets no browser family or version.
        var browser = string.IsNullOrWhiteSpace(request.UserAgent) ? null : UserAgentParser.ParseUserAgent(request.UserAgent);
        // Joins the non-empty version parts with dots, so Major "17", Minor "4" and Patch "" give
        // "17.4". An empty Major yields null even when Minor is set.
        string? browserVersion = string.IsNullOrEmpty(browser?.Major) ? null : string.Join('.', new[] { browser.Major, browser.Minor, browser.Patch }.Where(v => !string.IsNullOrEmpty(v)));
        // The row is built before the outcome branch, so failed and successful attempts carry the
        // same details. An unknown e-mail is logged with an empty user id, and success is recorded
        // as failure being null.
        var history = new LoginHistory(user?.Id ?? string.Empty, request.Email, ipAddress, failure is null, failure)
            .SetDeviceInfo(request.DeviceId, request.DeviceType, request.DeviceModel, request.Platform, request.OsVersion, request.AppVersion, request.BuildNumber)
            .SetBrowserInfo(request.UserAgent, browser?.Family, browserVersion)
            .SetLocationInfo(request.Country, request.City, request.Latitude, request.Longitude)
            .SetAuthMethod("Password");

        // A failed attempt is saved before the exception is thrown, so it is logged even though no
        // token is issued.
        if (failure is not null)
        {
            await _loginHistory.AddAsync(history, cancellationToken);
            throw new UnauthorizedException(_t[failure]);
        }

        if (isMobile)
        {
            // Reached only after every check passed, so devices are recorded for successful mobile
            // sign-ins only. A null failure here means a user was found.
            await RecordDeviceAsync(user!, request, ipAddress, cancellationToken);
        }

        // The success row is saved only after tokens are generated and the user is updated. Its
        // session expiry uses the same minutes setting as the JWT, computed a moment later.
        var response = await GenerateTokensAndUpdateUserAsync(user!, ipAddress, cancellationToken);
        history.SetSessionInfo(null, DateTime.UtcNow.AddMinutes(_securitySettings.JwtSettings.TokenExpirationInMinutes));
        await _loginHistory.AddAsync(history, cancellationToken);
        return response;
    }

    /// <summary>
    /// The old access token is required even when it has expired, because the user id comes from
    /// its NameIdentifier claim.
    /// </summary>
    public async Task<TokenResponse> RefreshTokenAsync(RefreshTokenRequest request, string ipAddress)
    {
        var principal = GetPrincipalFromExpiredToken(request.Token);
        string? userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = userId is null ? null : await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            throw new UnauthorizedException(_t["Authentication Failed."]);
        }

        if (!user.IsActive)
        {
            throw new UnauthorizedException(_t["User Not Active. Please contact the administrator."]);
        }

        // Compares against the single refresh token stored on the user with an exact string match.
        // A later sign-in or refresh replaces that value, so an older refresh token then fails
        // here. An expiry equal to now counts as expired.
        if (user.RefreshToken != request.RefreshToken || user.RefreshTokenExpiryTime <= DateTime.UtcNow)
        {
            throw new UnauthorizedException(_t["Invalid Refresh Token."]);
        }

        // A new refresh token is issued as well, so each refresh token can be used once.
        return await GenerateTokensAndUpdateUserAsync(user, ipAddress, CancellationToken.None);
    }

    private async Task RecordDeviceAsync(ApplicationUser user, TokenRequest request, string ipAddress, CancellationToken cancellationToken)
    {
        // The lookup is keyed by user id and device id together, so the same device id under two
        // users gives two rows.
        var device = await _devices.FirstOrDefaultAsync(new DeviceByUserAndDeviceIdSpecification(user.Id, request.DeviceId!), cancellationToken);
        bool isNew = device is null;
        // Platform is set only when the row is created.
        device ??= new UserMobileDeviceInfo(user.Id, request.DeviceId!, request.Platform);
        // Model, OS, app and build versions, last login IP and coordinates are refreshed on every
        // successful mobile sign-in.
        device.Update(deviceModel: request.DeviceModel, osVersion: request.OsVersion, appVersion: request.AppVersion, buildNumber: request.BuildNumber)
            .RecordLogin(ipAddress)
            .UpdateLocation(request.Latitude, request.Longitude);
        // A blank push token keeps the stored one rather than clearing it.
        if (!string.IsNullOrWhiteSpace(request.PushToken))
        {
            device.UpdatePushToken(request.PushToken);
        }

        // Inserts or updates depending on whether the lookup found a row.
        if (isNew)
        {
            await _devices.AddAsync(device, cancellationToken);
        }
        else
        {
            await _devices.UpdateAsync(device, cancellationToken);
        }
    }

    /// <summary>
    /// The JWT is built first, then the refresh token is replaced and the user is saved, so that
    /// RefreshTokenAsync can match the new value.
    /// </summary>
    private async Task<TokenResponse> GenerateTokensAndUpdateUserAsync(ApplicationUser user, string ipAddress, CancellationToken cancellationToken)
    {
        string token = await GenerateJwtAsync(user, ipAddress, cancellationToken);

        // 32 random bytes encode to a 44-character Base64 string. It overwrites the previous
        // value, so a user holds one refresh token at a time.
        user.RefreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // With a setting of 7, the refresh token expires seven days from now.
        user.RefreshTokenExpiryTime = DateTime.UtcNow.AddDays(_securitySettings.JwtSettings.RefreshTokenExpirationInDays);
        await _userManager.UpdateAsync(user);

        return new TokenResponse(token, user.RefreshToken, user.RefreshTokenExpiryTime);
    }

    private async Task<string> GenerateJwtAsync(ApplicationUser user, string ipAddress, CancellationToken cancellationToken)
    {
        // Name and Surname hold the first and last names. Fullname is trimmed, so FirstName "Ana"
        // with no last name gives "Ana". The tenant claim is an empty string when the tenant has
        // no id.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id),
            new(ClaimTypes.Email, user.Email ?? string.Empty),
            new(PelriliaClaims.Fullname, $"{user.FirstName} {user.LastName}".Trim()),
            new(ClaimTypes.Name, user.FirstName ?? string.Empty),
            new(ClaimTypes.Surname, user.LastName ?? string.Empty),
            new("ipAddress", ipAddress),
            new(PelriliaClaims.Tenant, _currentTenant.Id ?? string.Empty),
        };

        // An OperatorId that parses as a Guid loads that operator, or null if no row exists.
        // Otherwise a mobile user gets the tenant's first operator, and any other user gets none.
        var op = Guid.TryParse(user.OperatorId, out var operatorId)
            ? await _operators.GetByIdAsync(operatorId, cancellationToken)
            : user.IsMobileUser
                ? await _operators.FirstOrDefaultAsync(new FirstOperatorByTenantSpecification(_currentTenant.Id ?? string.Empty), cancellationToken)
                : null;
        var roleDetails = new List<TokenRoleDto>();
        // Every role name becomes a role claim, but only roles that RoleManager still finds add an
        // entry to the JSON roles claim.
        foreach (string roleName in await _userManager.GetRolesAsync(user))
        {
            claims.Add(new Claim(ClaimTypes.Role, roleName));
            if (await _roleManager.FindByNameAsync(roleName) is { } role)
            {
                // The default flag is true only when an operator was found and its DefaultRoleId
                // equals this role's id.
                roleDetails.Add(new TokenRoleDto(role.Id, role.Description, op?.DefaultRoleId == role.Id, OperatorRoleNames.GetUserFacingLabel(role.OperatorId, role.Name, role.DisplayName), role.AccountType));
            }
        }

        // Typed as a JSON array so readers that honour JsonClaimValueTypes see an array, not a
        // string. The claim is present even with no roles, as "[]".
        claims.Add(new Claim("roles", JsonSerializer.Serialize(roleDetails), JsonClaimValueTypes.JsonArray));

        // Without an operator, the token gets neither the OperatorId claim nor the operator claim.
        if (op is not null)
        {
            claims.Add(new Claim(PelriliaClaims.OperatorId, op.Id.ToString()));
            var operatorDto = new TokenOperatorDto(
                op.Id, op.Name, op.Code, op.Country, op.Timezone, op.LogoUrl, op.MobileBackgroundUrl, op.TabletBackgroundUrl,
                op.PrimaryColor, op.SecondaryColor, op.AccentColor, op.Tagline, op.IsActive, op.DocumentDownloadEnabled,
                new MobileAppTabLabelsDto
                {
                    Publications = op.MobileTabLabelPublications,
                    Emergency = op.MobileTabLabelEmergency,
                    Contacts = op.MobileTabLabelContacts,
                    Links = op.MobileTabLabelLinks,
                    Trainings = op.MobileTabLabelTrainings,
                    Forms = op.MobileTabLabelForms
                },
                null);
            claims.Add(new Claim("operator", JsonSerializer.Serialize(operatorDto), JsonClaimValueTypes.Json));
        }

        // The key is the UTF-8 bytes of the configured string. GetPrincipalFromExpiredToken builds
        // the same key to verify tokens signed here.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_securitySettings.JwtSettings.Key));
        // No issuer or audience is set, which matches the validation below that checks neither.
        var token = new JwtSecurityToken(
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(_securitySettings.JwtSettings.TokenExpirationInMinutes),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    private ClaimsPrincipal GetPrincipalFromExpiredToken(string token)
    {
        // Lifetime checking is off, so an expired token still yields its claims, but the signature
        // is still verified. ClockSkew has no effect while lifetime is not validated.
        var parameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_securitySettings.JwtSettings.Key)),
            ValidateIssuer = false,
            ValidateAudience = false,
            RoleClaimType = ClaimTypes.Role,
            ClockSkew = TimeSpan.Zero,
            ValidateLifetime = false
        };
        // ValidateToken throws when the signature does not match the configured key or the token
        // cannot be read.
        var principal = new JwtSecurityTokenHandler().ValidateToken(token, parameters, out var securityToken);
        // Rejects a token whose header names any algorithm other than HS256, ignoring the case of
        // the name.
        if (securityToken is not JwtSecurityToken jwt
            || !jwt.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
        {
            throw new UnauthorizedException(_t["Invalid Token."]);
        }

        return principal;
    }
}
