/*
 * User account endpoints, most of which forward straight to IUserService: listing and lookup, role
 * assignment, create and update from multipart forms, status toggling, email and phone
 * confirmation, and password flows. Actions that act on the caller take the user id from
 * ICurrentUser instead of the request. The self-profile update clears role, operator and mobile
 * fields, then calls the same UpdateAsync as the admin route. Create, self-register,
 * resend-verification, forgot-password and send-password also hand the service an origin string
 * built from the incoming request. The email check picks a lane-specific or any-lane lookup from
 * the accountType query value.
 */
namespace Pelrilia.Host.Controllers.Users;

public class UsersController : UsersBaseController
{
    private readonly IUserService _userService;
    /// <summary>
    /// This is used only by UpdateMeAsync and ChangePasswordAsync, to take the user id from the
    /// caller rather than from the request.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public UsersController(IUserService userService, ICurrentUser currentUser)
    {
        _userService = userService;
        _currentUser = currentUser;
    }

    [HttpGet("all")]
    [MustHavePermission(Action.View, Resource.Users)]
    [OpenApiOperation("Get list of all users.", "")]
    public Task<List<UserDetailsDto>> GetListAsync([FromQuery] string? role, CancellationToken cancellationToken)
        => _userService.GetListAsync(role, cancellationToken);

    /// <summary>
    /// "Admin" is hardcoded as the role and the four-argument GetListAsync overload is used, so
    /// isActive and search apply here but not on the "all" route.
    /// </summary>
    [HttpGet("admins")]
    [MustHavePermission(Action.View, Resource.Users)]
    [OpenApiOperation("Get list of admin users only.", "Supports filtering by isActive status and searching by username, email, firstname, and lastname.")]
    public Task<List<UserDetailsDto>> GetAdminUsersAsync(
        [FromQuery] bool? isActive,
        [FromQuery] string? search,
        CancellationToken cancellationToken)
        => _userService.GetListAsync("Admin", isActive, search, cancellationToken);

    /// <summary>
    /// operatorId stays a string and is passed unparsed along with the other filters.
    /// </summary>
    [HttpGet("operator-users")]
    [MustHavePermission(Action.View, Resource.Users)]
    [OpenApiOperation("Get list of users with OperatorId.", "Supports filtering by operatorId, isActive status, and searching by username, email, firstname, and lastname.")]
    public Task<List<UserDetailsDto>> GetUsersWithOperatorAsync(
        [FromQuery] string? operatorId,
        [FromQuery] bool? isActive,
        [FromQuery] string? search,
        CancellationToken cancellationToken)
        => _userService.GetUsersWithOperatorAsync(operatorId, isActive, search, cancellationToken);

    /// <summary>
    /// The guid constraint keeps non-GUID segments such as "me", "admins" or "all" from matching
    /// these id routes.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission(Action.View, Resource.Users)]
    [OpenApiOperation("Get a user's details.", "")]
    public Task<UserDetailsDto> GetByIdAsync(string id, CancellationToken cancellationToken)
        => _userService.GetAsync(id, cancellationToken);

    [HttpGet("{id:guid}/roles")]
    [MustHavePermission(Action.View, Resource.UserRoles)]
    [OpenApiOperation("Get a user's roles.", "")]
    public Task<List<UserRoleDto>> GetRolesAsync(string id, CancellationToken cancellationToken)
        => _userService.GetRolesAsync(id, cancellationToken);

    /// <summary>
    /// The route id and the body are forwarded separately, and unlike toggle-status no comparison
    /// between them is made here.
    /// </summary>
    [HttpPost("{id:guid}/roles")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [MustHavePermission(Action.Update, Resource.UserRoles)]
    [OpenApiOperation("Update a user's assigned roles.", "If assigning the Operator role, OperatorId is required and will be updated in the user table.")]
    public Task<string> AssignRolesAsync(string id, UserRolesRequest request, CancellationToken cancellationToken) =>
        _userService.AssignRolesAsync(id, request, cancellationToken);

    /// <summary>
    /// The request is bound from multipart form data and sent with the origin from
    /// GetOriginFromRequest.
    /// </summary>
    [HttpPost("create")]
    [MustHavePermission(Action.Create, Resource.Users)]
    [OpenApiOperation("Creates a new user.", "The same email may exist twice: once with roleName Admin (admin lane) and once as Operator or a custom role (operator lane). roleName empty defaults to Operator (operator lane).")]
    [Consumes("multipart/form-data")]
    public Task<string> CreateAsync([FromForm] CreateUserRequest request) => _userService.CreateAsync(request, GetOriginFromRequest());

    [HttpPut("{id:guid}")]
    [MustHavePermission(Action.Update, Resource.Users)]
    [OpenApiOperation("Update a user.", "")]
    [Consumes("multipart/form-data")]
    public async Task<IActionResult> UpdateAsync(string id, [FromForm] UpdateUserRequest request)
    {
        // The route id overwrites any Id in the form, so the body can't redirect the update to
        // another user; the same id is also the second argument.
        request.Id = id;
        string result = await _userService.UpdateAsync(request, id);
        return Ok(result, "User updated successfully.");
    }

    [HttpPut("me")]
    [Authorize]
    [OpenApiOperation("Update current user profile.", "Allows authenticated users to update their own basic profile fields.")]
    [Consumes("multipart/form-data")]
    public async Task<IActionResult> UpdateMeAsync([FromForm] UpdateUserRequest request)
    {
        // The id comes from the authenticated caller, not from a route or form value, so this
        // route only ever updates the caller's own record.
        string? userId = _currentUser.GetUserId().ToString();
        request.Id = userId;

        // Prevent callers from elevating privileges through "me" endpoint.
        request.RoleName = null;
        request.OperatorId = null;
        request.IsMobileUser = null;

        // This shares UpdateAsync with the admin route; only the Id and the cleared fields differ.
        string result = await _userService.UpdateAsync(request, userId);
        return Ok(result, "User updated successfully.");
    }

    /// <summary>
    /// It calls the same CreateAsync as the admin create route, but declares no FromForm or
    /// multipart Consumes attribute.
    /// </summary>
    [HttpPost("self-register")]
    [tenantidHeader]
    [AllowAnonymous]
    [OpenApiOperation("Anonymous user creates a user.", "Same rules as admin create: email may duplicate across Admin vs Operator/custom role lanes (see create user).")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<string> SelfRegisterAsync(CreateUserRequest request) => _userService.CreateAsync(request, GetOriginFromRequest());

    [HttpPost("{id:guid}/toggle-status")]
    [MustHavePermission(Action.Update, Resource.Users)]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    [OpenApiOperation("Toggle a user's active status.", "")]
    public async Task<IActionResult> ToggleStatusAsync(string id, ToggleUserStatusRequest request, CancellationToken cancellationToken)
    {
        // This is an ordinal comparison, so the same GUID written in a different letter case in
        // UserId still returns 400.
        if (id != request.UserId)
        {
            return BadRequest("ID mismatch between route and request body.");
        }

        // The route id serves only the check above; the service receives the request object alone.
        await _userService.ToggleStatusAsync(request, cancellationToken);
        return Ok("User status toggled successfully.");
    }

    /// <summary>
    /// The parameters are nullable but passed with the null-forgiving operator, which only silences
    /// compiler warnings. A missing query value reaches the service as null, and the tenant is read
    /// from the query rather than from a tenant header.
    /// </summary>
    [HttpGet("confirm-email")]
    [AllowAnonymous]
    [OpenApiOperation("Confirm email address for a user.", "Returns confirmation message and the user's role name.")]
    [ProducesResponseType(typeof(ConfirmEmailResponseDto), StatusCodes.Status200OK)]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Search))]
    public Task<ConfirmEmailResponseDto> ConfirmEmailAsync(
        [FromQuery] string? tenant,
        [FromQuery] string? userId,
        [FromQuery] string? code,
        CancellationToken cancellationToken)
        => _userService.ConfirmEmailAsync(userId!, code!, tenant!, cancellationToken);

    [HttpPost("resend-verification-email")]
    [tenantidHeader]
    [AllowAnonymous]
    [OpenApiOperation("Resend the email verification link.", "Use when the user deleted the original verification email. Sends a new confirmation email if the account exists and is unverified.")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<string> ResendVerificationEmailAsync(ResendVerificationEmailRequest request, CancellationToken cancellationToken)
        => _userService.ResendVerificationEmailAsync(request, GetOriginFromRequest(), cancellationToken);

    [HttpGet("check-email")]
    [AllowAnonymous]
    [OpenApiOperation(
        "Check if an email address already exists.",
        "Optional accountType: admin or operator — checks only that lane so the same mailbox can be free for Operator while taken for Admin. Omit accountType to treat any user with that email as taken.")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Search))]
    public async Task<IActionResult> CheckEmailExistsAsync(
        [FromQuery] string email,
        [FromQuery] string? exceptId = null,
        [FromQuery] string? accountType = null,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace-only email returns 400 before any lookup.
        if (string.IsNullOrWhiteSpace(email))
        {
            return BadRequest("Email parameter is required.");
        }

        bool exists;
        // The match is case-insensitive, so "Admin" or "ADMIN" selects the admin lane and
        // "operator" in any case selects the operator lane. Anything else, including null or
        // "operators", falls through to the any-lane check.
        if (string.Equals(accountType, "admin", StringComparison.OrdinalIgnoreCase))
        {
            exists = await _userService.ExistsWithEmailInLaneAsync(email, AdminUserPrincipal.AccountTypeAdmin, exceptId, cancellationToken);
        }
        else if (string.Equals(accountType, "operator", StringComparison.OrdinalIgnoreCase))
        {
            exists = await _userService.ExistsWithEmailInLaneAsync(email, AdminUserPrincipal.AccountTypeOperator, exceptId, cancellationToken);
        }
        else
        {
            exists = await _userService.ExistsWithEmailAsync(email, exceptId);
        }

        // The response echoes email and accountType exactly as received, along with the boolean
        // and a message chosen from it.
        return Ok(new { email, exists, accountType }, exists ? "Email already exists." : "Email is available.");
    }

    [HttpGet("confirm-phone-number")]
    [AllowAnonymous]
    [OpenApiOperation("Confirm phone number for a user.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Search))]
    public Task<string> ConfirmPhoneNumberAsync([FromQuery] string userId, [FromQuery] string code)
        => _userService.ConfirmPhoneNumberAsync(userId, code);

    [HttpPost("forgot-password")]
    [AllowAnonymous]
    [tenantidHeader]
    [OpenApiOperation("Request a password reset email for a user.", "Returns message and the user's role name when the reset email is sent.")]
    [ProducesResponseType(typeof(ForgotPasswordResponseDto), StatusCodes.Status200OK)]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<ForgotPasswordResponseDto> ForgotPasswordAsync(ForgotPasswordRequest request)
        => _userService.ForgotPasswordAsync(request, GetOriginFromRequest());

    /// <summary>
    /// userId is read from the query string, while the password and token come from the body.
    /// </summary>
    [HttpPost("reset-password")]
    [AllowAnonymous]
    [tenantidHeader]
    [OpenApiOperation("Reset a user's password.", "UserId and Token come from the reset link in the email; body is password and token only. Returns message and the user's role name.")]
    [ProducesResponseType(typeof(ResetPasswordResponseDto), StatusCodes.Status200OK)]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public Task<ResetPasswordResponseDto> ResetPasswordAsync([FromQuery] string userId, ResetPasswordRequest request)
        => _userService.ResetPasswordAsync(userId, request);

    [HttpPost("change-password")]
    [OpenApiOperation("Change password for the currently logged in user.", "Requires the user to provide their current password and new password.")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public async Task<IActionResult> ChangePasswordAsync(ChangePasswordRequest request)
    {
        // The user id comes from ICurrentUser, never from the request.
        string? userId = _currentUser.GetUserId().ToString();
        await _userService.ChangePasswordAsync(request, userId);
        return Ok("Password changed successfully.");
    }

    [HttpPost("{id:guid}/send-password")]
    [MustHavePermission(Action.Update, Resource.Users)]
    [OpenApiOperation("Generate a random password and send it to user's email. Works for both Admin and Operator users.", "")]
    [ApiConventionMethod(typeof(BaseApiConvention), nameof(BaseApiConvention.Register))]
    public async Task<IActionResult> SendPasswordEmailAsync(string id, CancellationToken cancellationToken)
    {
        // Only the route id and the origin are passed; this action takes no body.
        string result = await _userService.SendRandomPasswordEmailAsync(id, GetOriginFromRequest(), cancellationToken);
        return Ok(result, "Password generated and sent successfully.");
    }

    private string GetOriginFromRequest() =>
        Request.Scheme + "://" + Request.Host.Value + Request.PathBase.Value;
}
