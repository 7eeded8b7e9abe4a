/*
 * Tests for the operator endpoints, plus two static helpers that the other test classes call to
 * create an operator and read its default role. Operators are created from multipart forms with a
 * random code. The tests then check stored logos, the default role row in the identity schema,
 * case-blind code uniqueness, activation and two dashboards. Contacts, links and occurrences are
 * seeded with direct SQL so the dashboard counts can be checked without their own endpoints.
 */
using System.Net;

namespace Pelrilia.Tests;

[Collection("api")]
public class OperatorsTests(ApiFixture app)
{
    private const string Operators = "/api/v1/operators";

    /// <summary>Creates an operator (with a logo and an e-mail when given); returns its id and code.</summary>
    internal static async Task<(Guid Id, string Code)> CreateAsync(HttpClient client, string? logo = null, string? email = null)
    {
        // Twelve hex digits of a new GUID give a code unique to each call, and the name is built
        // from it as well.
        var code = Guid.NewGuid().ToString("N")[..12];
        // The logo upload and the e-mail entry stay null when the caller passes none.
        var form = Form(("name", "Op " + code), ("code", code), ("logo", logo is null ? null : new Upload("logo.png", logo, "image/png")), ("email", email));
        return (await client.PostAsync($"{Operators}/create", form).CreatedAsync(), code);
    }

    [Fact]
    public async Task Operators_are_created_with_a_logo_listed_updated_toggled_and_deleted()
    {
        var client = await app.LoginAsync();
        var (id, code) = await CreateAsync(client, "first-logo");

        var op = await (await client.GetAsync($"{Operators}/{id}")).Data();
        var logoUrl = op.GetProperty("logoUrl").GetString()!;
        Assert.Equal("first-logo", await client.GetStringAsync(logoUrl));
        // Each new operator comes with a default role, and the SQL count confirms that role row
        // belongs to this operator.
        Assert.False(string.IsNullOrEmpty(op.GetProperty("defaultRoleId").GetString()));
        Assert.Equal(1L, await app.ScalarAsync("SELECT count(*) FROM \"Identity\".\"Roles\" WHERE \"Id\" = @r AND operator_id = @o",
            ("r", op.GetProperty("defaultRoleId").GetString()!), ("o", id)));

        // The same code in upper case is refused, so code uniqueness ignores case.
        var duplicate = await client.PostAsync($"{Operators}/create", Form(("name", "Other"), ("code", code.ToUpperInvariant())));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        // The code is unique, so searching by it must return this operator alone.
        var list = await (await client.GetAsync($"{Operators}/list?pageNumber=1&pageSize=10&searchTerm={code}")).Data();
        Assert.Equal(id, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());

        // Sending a new logo stores it under a new URL and removes the old file, which then
        // returns 404; the mobile background is added in the same request.
        var updated = await client.PutAsync($"{Operators}/{id}", Form(("id", id), ("name", "Renamed " + code), ("code", code), ("logo", new Upload("logo.png", "second-logo", "image/png")), ("mobileBackground", new Upload("bg.png", "background", "image/png"))));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        op = await (await client.GetAsync($"{Operators}/{id}")).Data();
        Assert.Equal("Renamed " + code, op.GetProperty("name").GetString());
        Assert.Equal("second-logo", await client.GetStringAsync(op.GetProperty("logoUrl").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(logoUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"{Operators}/{id}", Form(("id", id), ("name", "Renamed " + code), ("code", code)))).StatusCode);
        // op still holds the response read before this file-less update, so this checks the
        // background URL from that response.
        Assert.Equal("background", await client.GetStringAsync(op.GetProperty("mobileBackgroundUrl").GetString())); // kept when no new one is sent

        // Deactivate and activate move the operator between the isActive=false and isActive=true
        // dropdowns.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Operators}/{id}/deactivate", null)).StatusCode);
        var active = await (await client.GetAsync($"{Operators}/dropdown?isActive=true")).Data();
        Assert.DoesNotContain(active.EnumerateArray(), o => o.GetProperty("id").GetGuid() == id);
        var inactive = await (await client.GetAsync($"{Operators}/dropdown?isActive=false")).Data();
        Assert.Contains(inactive.EnumerateArray(), o => o.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Operators}/{id}/activate", null)).StatusCode);
        active = await (await client.GetAsync($"{Operators}/dropdown?isActive=true")).Data();
        Assert.Contains(active.EnumerateArray(), o => o.GetProperty("id").GetGuid() == id);

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Operators}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Operators}/{id}")).StatusCode);
    }

    /// <summary>
    /// Reads the operator over GET and returns its defaultRoleId; PublicationsTests also uses it.
    /// </summary>
    internal static async Task<string> DefaultRoleAsync(HttpClient client, Guid id) =>
        (await (await client.GetAsync($"{Operators}/{id}")).Data()).GetProperty("defaultRoleId").GetString()!;

    [Fact]
    public async Task Mobile_dashboard_counts_the_operators_contacts_and_links_for_one_of_its_roles()
    {
        var client = await app.LoginAsync();
        var (id, _) = await CreateAsync(client);
        var (other, _) = await CreateAsync(client);
        // Seeds two contacts, one of them inactive, so a total of 1 shows that inactive contacts
        // are not counted.
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"OperatorContact\" (\"Id\", operator_id, name, contact_type, is_emergency, is_active, sort_order, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Desk', 'Operator', false, true, 0, @u, now(), @u, @t), (gen_random_uuid(), @o, 'Old', 'Operator', false, false, 0, @u, now(), @u, @t)",
            ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"OperatorLink\" (\"Id\", operator_id, title, url, opens_in_app, requires_auth, is_active, sort_order, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Site', 'http://127.0.0.1/', false, false, true, 0, @u, now(), @u, @t)",
            ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));

        // Expected counts for this role: 1 of the 2 contacts, the single link, and 0 documents.
        var counts = await (await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={await DefaultRoleAsync(client, id)}")).Data();
        Assert.Equal(1, counts.GetProperty("totalContacts").GetInt32());
        Assert.Equal(1, counts.GetProperty("totalLinks").GetInt32());
        Assert.Equal(0, counts.GetProperty("totalDocuments").GetInt32());

        // A role belonging to another operator gives 403, and a role id that does not exist gives
        // 404.
        var foreignRole = await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={await DefaultRoleAsync(client, other)}");
        Assert.Equal(HttpStatusCode.Forbidden, foreignRole.StatusCode);
        var unknownRole = await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, unknownRole.StatusCode);
    }

    [Fact]
    public async Task Admin_dashboard_shows_its_operators_occurrences_to_that_operators_administrator_only()
    {
        var admin = await app.LoginAsync();
        var (id, _) = await CreateAsync(admin);
        var (other, _) = await CreateAsync(admin);
        // Seeds one occurrence for this operator directly in the table.
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"Occurrence\" (\"Id\", operator_id, report_title, is_archived, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Bird strike', false, @u, now(), @u, @t)", ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));
        // The user from LoginAsync gets 403 on this operator's dashboard; a user created for the
        // operator is needed.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"{Operators}/{id}/dashboard")).StatusCode);

        var client = await app.OperatorUserAsync(admin, id);

        var dashboard = await (await client.GetAsync($"{Operators}/{id}/dashboard")).Data();
        Assert.Equal(1, dashboard.GetProperty("kpis").GetProperty("totalOccurrences").GetInt32());
        // One active user is expected, the one OperatorUserAsync has just added to this new
        // operator.
        Assert.Equal(1, dashboard.GetProperty("kpis").GetProperty("totalUsersActive").GetInt32());
        Assert.Equal("Bird strike", Assert.Single(dashboard.GetProperty("recentOccurrences").EnumerateArray()).GetProperty("reportTitle").GetString());
        // The same operator user is refused the other operator's dashboard.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"{Operators}/{other}/dashboard")).StatusCode);
    }
}
