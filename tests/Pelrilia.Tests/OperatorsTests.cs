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

    /// <summary>Creates an operator with a logo; returns its id and logo URL.</summary>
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
}
