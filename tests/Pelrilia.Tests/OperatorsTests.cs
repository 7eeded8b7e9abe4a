using System.Net;
using System.Net.Http.Headers;

namespace Pelrilia.Tests;

[Collection("api")]
public class OperatorsTests(ApiFixture app)
{
    private const string Operators = "/api/v1/operators";

    private static MultipartFormDataContent Form(string name, string code, string? logo = null)
    {
        var form = new MultipartFormDataContent { { new StringContent(name), "name" }, { new StringContent(code), "code" } };
        if (logo is not null)
        {
            var file = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(logo));
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(file, "logo", "logo.png");
        }

        return form;
    }

    /// <summary>Creates an operator (with a logo when given); returns its id and code.</summary>
    internal static async Task<(Guid Id, string Code)> CreateAsync(HttpClient client, string? logo = null)
    {
        var code = Guid.NewGuid().ToString("N")[..12];
        var created = await client.PostAsync($"{Operators}/create", Form("Op " + code, code, logo));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        return ((await created.Data()).GetGuid(), code);
    }

    [Fact]
    public async Task Operators_are_created_with_a_logo_listed_updated_toggled_and_deleted()
    {
        var client = await app.LoginAsync();
        var (id, code) = await CreateAsync(client, "first-logo");

        var op = await (await client.GetAsync($"{Operators}/{id}")).Data();
        var logoUrl = op.GetProperty("logoUrl").GetString()!;
        Assert.Equal("first-logo", await client.GetStringAsync(logoUrl));
        Assert.False(string.IsNullOrEmpty(op.GetProperty("defaultRoleId").GetString()));
        Assert.Equal(1L, await app.ScalarAsync("SELECT count(*) FROM \"Identity\".\"Roles\" WHERE \"Id\" = @r AND operator_id = @o",
            ("r", op.GetProperty("defaultRoleId").GetString()!), ("o", id)));

        var duplicate = await client.PostAsync($"{Operators}/create", Form("Other", code.ToUpperInvariant()));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        var list = await (await client.GetAsync($"{Operators}/list?pageNumber=1&pageSize=10&searchTerm={code}")).Data();
        Assert.Equal(id, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());

        var form = Form("Renamed " + code, code, "second-logo");
        form.Add(new StringContent(id.ToString()), "id");
        var updated = await client.PutAsync($"{Operators}/{id}", form);
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        op = await (await client.GetAsync($"{Operators}/{id}")).Data();
        Assert.Equal("Renamed " + code, op.GetProperty("name").GetString());
        Assert.Equal("second-logo", await client.GetStringAsync(op.GetProperty("logoUrl").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(logoUrl)).StatusCode);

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

    private async Task<string> DefaultRoleAsync(HttpClient client, Guid id) =>
        (await (await client.GetAsync($"{Operators}/{id}")).Data()).GetProperty("defaultRoleId").GetString()!;

    [Fact]
    public async Task Mobile_dashboard_counts_the_operators_contacts_and_links_for_one_of_its_roles()
    {
        var client = await app.LoginAsync();
        var (id, _) = await CreateAsync(client);
        var (other, _) = await CreateAsync(client);
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"OperatorContact\" (\"Id\", operator_id, name, contact_type, is_emergency, is_active, sort_order, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Desk', 'Operator', false, true, 0, @u, now(), @u, @t), (gen_random_uuid(), @o, 'Old', 'Operator', false, false, 0, @u, now(), @u, @t)",
            ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"OperatorLink\" (\"Id\", operator_id, title, url, opens_in_app, requires_auth, is_active, sort_order, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Site', 'http://127.0.0.1/', false, false, true, 0, @u, now(), @u, @t)",
            ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));

        var counts = await (await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={await DefaultRoleAsync(client, id)}")).Data();
        Assert.Equal(1, counts.GetProperty("totalContacts").GetInt32());
        Assert.Equal(1, counts.GetProperty("totalLinks").GetInt32());
        Assert.Equal(0, counts.GetProperty("totalDocuments").GetInt32());

        var foreignRole = await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={await DefaultRoleAsync(client, other)}");
        Assert.Equal(HttpStatusCode.Forbidden, foreignRole.StatusCode);
        var unknownRole = await client.GetAsync($"{Operators}/{id}/mobile/dashboard?roleId={Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, unknownRole.StatusCode);
    }

    [Fact]
    public async Task Admin_dashboard_shows_its_operators_occurrences_to_that_operators_administrator_only()
    {
        var admin = await app.LoginAsync();
        var (id, code) = await CreateAsync(admin);
        var (other, _) = await CreateAsync(admin);
        await app.ScalarAsync("INSERT INTO \"Pelrilia\".\"Occurrence\" (\"Id\", operator_id, report_title, is_archived, \"CreatedBy\", \"CreatedOn\", \"LastModifiedBy\", \"TenantId\") " +
            "VALUES (gen_random_uuid(), @o, 'Bird strike', false, @u, now(), @u, @t)", ("o", id), ("u", Guid.Empty), ("t", app.RootTenant));
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"{Operators}/{id}/dashboard")).StatusCode);

        var email = $"opadmin{code}@tenant.example";
        var user = new MultipartFormDataContent();
        foreach (var (k, v) in new[] { ("firstName", "Op"), ("lastName", "Admin"), ("email", email), ("userName", "opadmin" + code),
            ("password", "Secret123!"), ("confirmPassword", "Secret123!"), ("roleName", "Operator"), ("operatorId", id.ToString()) })
        {
            user.Add(new StringContent(v), k);
        }

        var created = await admin.PostAsync("/api/v1/users/create", user);
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var client = await app.LoginAsync(email, "Secret123!");

        var dashboard = await (await client.GetAsync($"{Operators}/{id}/dashboard")).Data();
        Assert.Equal(1, dashboard.GetProperty("kpis").GetProperty("totalOccurrences").GetInt32());
        Assert.Equal(1, dashboard.GetProperty("kpis").GetProperty("totalUsersActive").GetInt32());
        Assert.Equal("Bird strike", Assert.Single(dashboard.GetProperty("recentOccurrences").EnumerateArray()).GetProperty("reportTitle").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"{Operators}/{other}/dashboard")).StatusCode);
    }
}
