/*
 * End-to-end tests for users, roles, tenants and account flows, each driven over HTTP against the
 * shared ApiFixture and checked through later HTTP reads, ScalarAsync queries and mail caught by
 * app.Mail. Most steps depend on earlier ones: a user is created, logged in and changed, and the
 * login results or status codes that follow prove the change took hold. Links in mails are pulled
 * out by LinkIn, and their query strings are parsed for userId and code. Where no endpoint exposes
 * a value, a test goes to the database or the DI container, as OperatorWithDocumentAsync and the
 * phone-code step do.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Infrastructure.Identity;

namespace Pelrilia.Tests;

[Collection("api")]
public class UsersTests(ApiFixture app)
{
    private const string Users = "/api/v1/users";
    private const string Roles = "/api/v1/users/Roles";
    private const string Tenants = "/api/v1/users/Tenants";

    /// <summary>
    /// Covers one user from creation through listing, role assignment, updates by admin and by the
    /// user, and deactivation followed by reactivation.
    /// </summary>
    [Fact]
    public async Task Users_are_created_listed_read_given_roles_updated_and_deactivated()
    {
        var admin = await app.LoginAsync();
        string name = Unique("user");
        string email = $"{name}@tenant.example";
        var operatorId = Guid.NewGuid();
        // operatorId is a fresh Guid with no operator row behind it; the operator-users filter
        // below still finds the user by it.
        string id = await app.CreateUserAsync(admin, name, operatorId);

        // Called with no role argument, CreateUserAsync yields a user listed under role=Operator,
        // which the roles read below confirms.
        Assert.Contains(await ListAsync(admin, "all?role=Operator"), u => u.GetProperty("id").GetString() == id);
        var admins = await ListAsync(admin, "admins?isActive=true");
        Assert.Contains(admins, u => u.GetProperty("email").GetString() == app.AdminEmail);
        // The admins list holds the fixture admin but not the new Operator user.
        Assert.DoesNotContain(admins, u => u.GetProperty("id").GetString() == id);
        var ofOperator = await ListAsync(admin, $"operator-users?operatorId={operatorId}&search={name}");
        // Filtering by operator and by the unique name must leave exactly this user.
        Assert.Equal(id, Assert.Single(ofOperator).GetProperty("id").GetString());

        var user = await admin.GetFromJsonAsync<JsonElement>($"{Users}/{id}");
        Assert.Equal(email, user.GetProperty("email").GetString());
        var roles = await admin.GetFromJsonAsync<JsonElement[]>($"{Users}/{id}/roles");
        Assert.True(roles!.Single(r => r.GetProperty("roleName").GetString() == "Operator").GetProperty("enabled").GetBoolean());
        // The body names only Admin; afterwards only Admin is checked, so this shows a role being
        // added.
        var assigned = await admin.PostAsJsonAsync($"{Users}/{id}/roles", new { userRoles = new[] { new { roleName = "Admin", enabled = true } } });
        Assert.Equal(HttpStatusCode.OK, assigned.StatusCode);
        roles = await admin.GetFromJsonAsync<JsonElement[]>($"{Users}/{id}/roles");
        Assert.True(roles!.Single(r => r.GetProperty("roleName").GetString() == "Admin").GetProperty("enabled").GetBoolean());

        // The admin changes firstName by form, then the user changes lastName through /me; reading
        // back "Renamed Myself" shows that neither update cleared the other's field.
        var updated = await admin.PutAsync($"{Users}/{id}", Form(("firstName", "Renamed")));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var self = await app.LoginAsync(email, "Secret123");
        Assert.Equal(HttpStatusCode.OK, (await self.PutAsync($"{Users}/me", Form(("lastName", "Myself")))).StatusCode);
        user = await admin.GetFromJsonAsync<JsonElement>($"{Users}/{id}");
        Assert.Equal("Renamed Myself", $"{user.GetProperty("firstName")} {user.GetProperty("lastName")}");

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Users}/{id}/toggle-status", new { userId = id, activateUser = false })).StatusCode);
        // A deactivated user's login gets 401 from an anonymous client.
        var refused = await app.Client().PostAsJsonAsync("/api/v1/auth/tokens/login", new { email, password = "Secret123" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Users}/{id}/toggle-status", new { userId = id, activateUser = true })).StatusCode);
        // This final LoginAsync is the check that login works again after reactivation.
        await app.LoginAsync(email, "Secret123");
    }

    /// <summary>
    /// Creates a role, renames it, gives it a member, then changes its permissions, default flag
    /// and documents, and finally deletes it.
    /// </summary>
    [Fact]
    public async Task Roles_are_managed_and_their_permissions_reach_their_users_at_once()
    {
        var admin = await app.LoginAsync();
        var (operatorId, documentId) = await OperatorWithDocumentAsync();
        // Registering without an id creates a role for the operator; the response is not read, so
        // RoleAsync finds the role by name.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Roles}/register", new { name = "Crew", operatorId })).StatusCode);
        var role = await RoleAsync(admin, operatorId, "Crew");
        string id = role.GetProperty("id").GetString()!;
        // The same register endpoint with an id renames the existing role instead of creating one.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Roles}/register", new { id, name = "Cabin crew" })).StatusCode);
        role = await admin.GetFromJsonAsync<JsonElement>($"{Roles}/{id}");
        Assert.Equal("Cabin crew", role.GetProperty("name").GetString());

        string name = Unique("crew");
        // The user is created with the role's identityName, not with its display name.
        await app.CreateUserAsync(admin, name, operatorId, role.GetProperty("identityName").GetString()!);
        var member = await app.LoginAsync($"{name}@tenant.example", "Secret123");
        // The member keeps one logged-in client throughout; the Forbidden, OK, Forbidden sequence
        // shows that a permission change applies without a new login.
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync($"{Users}/all")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"{Roles}/{id}/permissions", new { roleId = id, permissions = new[] { "Permissions.Users.View" } })).StatusCode);
        var withPermissions = await admin.GetFromJsonAsync<JsonElement>($"{Roles}/{id}/permissions");
        Assert.Equal("Permissions.Users.View", withPermissions.GetProperty("permissions")[0].GetString());
        Assert.Equal(HttpStatusCode.OK, (await member.GetAsync($"{Users}/all")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"{Roles}/{id}/permissions", new { roleId = id, permissions = Array.Empty<string>() })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync($"{Users}/all")).StatusCode);

        // A PUT with no body marks the role as default; isDefault is then read through the
        // operator's role list.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"{Roles}/{id}/default", null)).StatusCode);
        Assert.True((await RoleAsync(admin, operatorId, "Cabin crew")).GetProperty("isDefault").GetBoolean());

        var documents = new { documentIds = new[] { documentId } };
        // Assigning returns the number of documents added, 1 here; the DELETE below is built by
        // hand because DeleteAsync cannot carry a body, and it returns the number removed.
        Assert.Equal(1, await (await admin.PostAsJsonAsync($"{Roles}/{id}/documents", documents)).Content.ReadFromJsonAsync<int>());
        Assert.Equal([documentId], await admin.GetFromJsonAsync<Guid[]>($"{Roles}/{id}/documents"));
        var removed = await admin.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"{Roles}/{id}/documents") { Content = JsonContent.Create(documents) });
        Assert.Equal(1, await removed.Content.ReadFromJsonAsync<int>());
        Assert.Empty((await admin.GetFromJsonAsync<Guid[]>($"{Roles}/{id}/documents"))!);

        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"{Roles}/{id}")).StatusCode); // it has a member
        // A role with no members can be deleted, after which reading it gives 404.
        await admin.PostAsJsonAsync($"{Roles}/register", new { name = "Spare", operatorId });
        string spare = (await RoleAsync(admin, operatorId, "Spare")).GetProperty("id").GetString()!;
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Roles}/{spare}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Roles}/{spare}")).StatusCode);
    }

    /// <summary>
    /// A tenant created by the root admin has its own admin and data; deactivation blocks it, and
    /// activation and a plan upgrade restore and change it.
    /// </summary>
    [Fact]
    public async Task A_new_tenant_logs_in_with_its_admin_until_deactivated_and_its_plan_is_upgraded()
    {
        var root = await app.LoginAsync();
        string id = Unique("tenant");
        string adminEmail = $"{id}@tenant.example";
        var anonymous = await app.Client().PostAsJsonAsync($"{Tenants}/create", new { id, name = "New tenant", adminEmail });
        // Creating a tenant needs a logged-in caller; an anonymous client gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        var created = await root.PostAsJsonAsync($"{Tenants}/create", new { id, name = "New tenant", adminEmail });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);

        // The third argument logs in inside the new tenant, using the same password as the fixture
        // admin.
        var tenantAdmin = await app.LoginAsync(adminEmail, app.AdminPassword, id);
        var own = await ListAsync(tenantAdmin, "all");
        // The new tenant's user list holds only its admin, so users of the root tenant are not
        // visible from it.
        Assert.Equal(adminEmail, Assert.Single(own).GetProperty("email").GetString());
        await OperatorsTests.CreateAsync(root);
        // An operator just created in the root tenant does not appear in the new tenant's
        // dropdown.
        Assert.Empty(await tenantAdmin.ListAsync("/api/v1/operators/dropdown"));
        // Disabling Admin on the tenant's only admin is refused with 409.
        var lastAdmin = await tenantAdmin.PostAsJsonAsync($"{Users}/{own[0].GetProperty("id").GetString()}/roles", new { userRoles = new[] { new { roleName = "Admin", enabled = false } } });
        Assert.Equal(HttpStatusCode.Conflict, lastAdmin.StatusCode);
        Assert.Contains(await root.GetFromJsonAsync<JsonElement[]>($"{Tenants}/list") ?? [], t => t.GetProperty("id").GetString() == id);

        Assert.Equal(HttpStatusCode.OK, (await root.PostAsync($"{Tenants}/{id}/deactivate", null)).StatusCode);
        // After deactivation, the admin's existing token gets 403, and a fresh login also gets 403
        // rather than the 401 seen for a deactivated user.
        Assert.Equal(HttpStatusCode.Forbidden, (await tenantAdmin.GetAsync($"{Users}/all")).StatusCode);
        var refused = await app.Client(id).PostAsJsonAsync("/api/v1/auth/tokens/login", new { email = adminEmail, password = app.AdminPassword });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await root.PostAsync($"{Tenants}/{id}/activate", null)).StatusCode);
        await app.LoginAsync(adminEmail, app.AdminPassword, id);

        var plan = await root.PostAsJsonAsync("/api/v1/operators/SubscriptionPlans/create", new { name = id, price = 1m, maxUsers = 5, maxStorageMb = 10 });
        var planId = (await plan.Data()).GetGuid();
        // An unknown plan id gives 404 before the real upgrade; afterwards the tenant points at
        // the new plan and is still active.
        var unknownPlan = await root.PostAsJsonAsync($"{Tenants}/{id}/upgrade", new { tenantid = id, subscriptionPlanId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NotFound, unknownPlan.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await root.PostAsJsonAsync($"{Tenants}/{id}/upgrade", new { tenantid = id, subscriptionPlanId = planId })).StatusCode);
        var tenant = await root.GetFromJsonAsync<JsonElement>($"{Tenants}/{id}");
        Assert.Equal(planId, tenant.GetProperty("subscriptionPlanId").GetGuid());
        Assert.True(tenant.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Self_registered_user_confirms_email_and_phone_and_email_lanes_are_checked()
    {
        string name = Unique("self");
        string email = $"{name}@tenant.example";
        // A tenant named after the user is created first, so self-registration and every later
        // check run inside it through app.Client(name).
        await (await app.LoginAsync()).PostAsJsonAsync($"{Tenants}/create", new { id = name, name, adminEmail = $"admin.{email}" });
        var anonymous = app.Client(name);
        var registered = await anonymous.PostAsJsonAsync($"{Users}/self-register", new
        {
            firstName = "Self", lastName = "Registered", email, userName = name, password = "Secret123", phoneNumber = "+15550100"
        });
        Assert.Equal(HttpStatusCode.OK, registered.StatusCode);
        // After resending, WaitForAsync picks a mail by address and subject.
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync($"{Users}/resend-verification-email", new { email })).StatusCode);

        // LinkIn takes the first href in the HTML and decodes entities such as &amp; so that the
        // query string parses.
        var link = LinkIn(await app.Mail.WaitForAsync(email, "Confirm Registration"));
        var confirmed = await app.CreateClient().GetAsync(link.PathAndQuery); // no tenant header: the link names the tenant
        var body = await confirmed.Json();
        Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
        // Confirmation reports the Operator role for a self-registered user, and the database
        // shows EmailConfirmed set.
        Assert.Equal("Operator", body.GetProperty("roleName").GetString());
        Assert.Equal(true, await app.ScalarAsync("SELECT \"EmailConfirmed\" FROM \"Identity\".\"Users\" WHERE \"UserName\" = @u", ("u", name)));

        // check-email answers per account type: the user exists under operator but not under
        // admin, and a null accountType interpolates to an empty value, under which the user is
        // found.
        Assert.True(await EmailExistsAsync(anonymous, email, "operator"));
        Assert.False(await EmailExistsAsync(anonymous, email, "admin"));
        Assert.True(await EmailExistsAsync(anonymous, email, null));

        string userId = QueryHelpers.ParseQuery(link.Query)["userId"]!;
        string phoneCode;
        // No endpoint returns the phone code, so a DI scope is built and the tenant is set before
        // the user is looked up, then UserManager makes the change-phone token for the registered
        // number.
        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IBackgroundJobTenantSetter>().SetTenantId(name);
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            phoneCode = await users.GenerateChangePhoneNumberTokenAsync((await users.FindByIdAsync(userId))!, "+15550100");
        }

        // "000000" is used as a wrong code and is refused with 400; the real code then succeeds
        // and sets PhoneNumberConfirmed.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.GetAsync($"{Users}/confirm-phone-number?userId={userId}&code=000000")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync($"{Users}/confirm-phone-number?userId={userId}&code={phoneCode}")).StatusCode);
        Assert.Equal(true, await app.ScalarAsync("SELECT \"PhoneNumberConfirmed\" FROM \"Identity\".\"Users\" WHERE \"Id\" = @id", ("id", userId)));
    }

    /// <summary>
    /// Covers the mailed login password, changing a password, and reset by mailed link, each proven
    /// by a login with the new password.
    /// </summary>
    [Fact]
    public async Task Passwords_are_reset_by_mail_changed_and_sent_and_wrong_ones_are_refused()
    {
        var admin = await app.LoginAsync();
        string name = Unique("pwd");
        string email = $"{name}@tenant.example";
        string userId = await app.CreateUserAsync(admin, name);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Users}/{userId}/send-password", null)).StatusCode);
        // The regex takes the run of word characters after "Password: " in the mail's HTML body.
        string mailed = Regex.Match((await app.Mail.WaitForAsync(email, "Your login details")).HtmlBody, "Password: (\\w+)").Groups[1].Value;
        var user = await app.LoginAsync(email, mailed);
        // A wrong current password is refused with 400 before the correct change is made.
        var wrongOld = await user.PostAsJsonAsync($"{Users}/change-password", new { password = "wrong-one", newPassword = "Changed123" });
        Assert.Equal(HttpStatusCode.BadRequest, wrongOld.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync($"{Users}/change-password", new { password = mailed, newPassword = "Changed123" })).StatusCode);
        await app.LoginAsync(email, "Changed123");

        var anonymous = app.Client();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsJsonAsync($"{Users}/forgot-password", new { email, accountType = "operator" })).StatusCode);
        // forgot-password mails a reset link whose query carries userId and code; the userId must
        // match the created user.
        var reset = QueryHelpers.ParseQuery(LinkIn(await app.Mail.WaitForAsync(email, "Reset Password")).Query);
        Assert.Equal(userId, reset["userId"].ToString());
        // A made-up token is refused with 400 before the real code from the mail is used.
        var badToken = await anonymous.PostAsJsonAsync($"{Users}/reset-password?userId={userId}", new { password = "Reset1234", token = "not-a-token" });
        Assert.Equal(HttpStatusCode.BadRequest, badToken.StatusCode);
        var resetDone = await anonymous.PostAsJsonAsync($"{Users}/reset-password?userId={userId}", new { password = "Reset1234", token = reset["code"].ToString() });
        Assert.Equal(HttpStatusCode.OK, resetDone.StatusCode);
        await app.LoginAsync(email, "Reset1234");
    }

    /// <summary>
    /// Reads a route under /api/v1/users as an array; the ! treats a null body as impossible.
    /// </summary>
    private static async Task<JsonElement[]> ListAsync(HttpClient client, string route) =>
        (await client.GetFromJsonAsync<JsonElement[]>($"{Users}/{route}"))!;

    /// <summary>
    /// Single throws unless the operator has exactly one role with that name.
    /// </summary>
    private static async Task<JsonElement> RoleAsync(HttpClient admin, Guid operatorId, string name) =>
        (await admin.GetFromJsonAsync<JsonElement[]>($"{Roles}/all?operatorId={operatorId}"))!.Single(r => r.GetProperty("name").GetString() == name);

    /// <summary>An operator with one integration, folder and synced document (their own issues add them over HTTP).</summary>
    private async Task<(Guid OperatorId, Guid DocumentId)> OperatorWithDocumentAsync()
    {
        // The operator, integration, folder and document are inserted straight into the database;
        // each CTE passes its new Id to the next, ending in a SyncedDocument with the chosen id.
        // The operator id also fills CreatedBy, and its first 20 hex digits serve as name and
        // code.
        var (operatorId, documentId) = (Guid.NewGuid(), Guid.NewGuid());
        await app.ScalarAsync(
            """
            WITH o AS (INSERT INTO "Pelrilia"."Operator" ("Id", name, code, is_active, document_download_enabled, "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                VALUES (@op, @code, @code, true, true, @op, now(), @op, @tenant) RETURNING "Id"),
            i AS (INSERT INTO "Pelrilia"."DocumentIntegration" ("Id", operator_id, "Name", "Provider", "BaseUrl", "Username", "EncryptedPassword", "ApiKey", "ProjectId", "BaseFolder", "RefreshToken", "IsActive", "IsAutoSync", "SyncIntervalMinutes", "FailedSyncAttempts", allowed_file_types, "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                SELECT gen_random_uuid(), "Id", 'docs', 'ClickHelp', '', '', '', '', '', '', '', true, false, 60, 0, '', @op, now(), @op, @tenant FROM o RETURNING "Id"),
            f AS (INSERT INTO "Pelrilia"."DocumentIntegrationFolder" ("Id", integration_id, external_folder_id, "Name", parent_folder_id, "Path", "IsActive", "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                SELECT gen_random_uuid(), "Id", 'root', 'root', '', '/', true, @op, now(), @op, @tenant FROM i RETURNING "Id", integration_id)
            INSERT INTO "Pelrilia"."SyncedDocument" ("Id", integration_id, folder_id, external_document_id, "Title", "FileName", "ContentType", "FileSize", "StorageKey", "Checksum", external_updated_at, "SyncedAt", "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                SELECT @doc, integration_id, "Id", 'doc', 'Manual', 'manual.pdf', 'application/pdf', 1, 'k', 'c', now(), now(), @op, now(), @op, @tenant FROM f
            """,
            ("op", operatorId), ("doc", documentId), ("code", operatorId.ToString("N")[..20]), ("tenant", app.RootTenant));
        // The returned ids let the caller register roles and attach the document.
        return (operatorId, documentId);
    }

    /// <summary>
    /// A null accountType interpolates to an empty value in the query string.
    /// </summary>
    private static async Task<bool> EmailExistsAsync(HttpClient client, string email, string? accountType) =>
        (await (await client.GetAsync($"{Users}/check-email?email={email}&accountType={accountType}")).Data()).GetProperty("exists").GetBoolean();

    /// <summary>
    /// Takes the first href attribute in the HTML body and decodes HTML entities before parsing it
    /// as a Uri.
    /// </summary>
    private static Uri LinkIn(MimeKit.MimeMessage message) =>
        new(WebUtility.HtmlDecode(Regex.Match(message.HtmlBody, "href=\"([^\"]+)\"").Groups[1].Value));
}
