using System.Net;
using System.Net.Http.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class FoundationTests(ApiFixture app)
{
    [Fact]
    public async Task Login_records_history_and_device_and_refresh_renews_the_token()
    {
        var client = app.Client();
        var response = await client.PostAsJsonAsync("/api/v1/auth/tokens/login", new
        {
            email = app.AdminEmail,
            password = app.AdminPassword,
            deviceId = "device-login-test",
            platform = "android",
            pushToken = "push-login-test"
        });
        var token = await response.Json();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        Assert.Equal(1L, await app.ScalarAsync(
            "SELECT count(*) FROM \"Pelrilia\".\"LoginHistory\" WHERE email = @e AND is_success AND device_id = @d",
            ("e", app.AdminEmail), ("d", "device-login-test")));
        Assert.Equal("push-login-test", await app.ScalarAsync(
            "SELECT push_token FROM \"Pelrilia\".\"UserMobileDeviceInfo\" WHERE device_id = @d", ("d", "device-login-test")));

        var refreshed = await client.PostAsJsonAsync("/api/v1/auth/tokens/refresh", new
        {
            token = token.GetProperty("token").GetString(),
            refreshToken = token.GetProperty("refreshToken").GetString()
        });
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        Assert.NotEqual(token.GetProperty("refreshToken").GetString(), (await refreshed.Json()).GetProperty("refreshToken").GetString());
    }

    [Fact]
    public async Task Wrong_password_is_refused_and_recorded_as_a_failure()
    {
        var response = await app.Client().PostAsJsonAsync("/api/v1/auth/tokens/login", new { email = app.AdminEmail, password = "wrong-password" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await response.Json();
        Assert.False(body.GetProperty("succeeded").GetBoolean());
        Assert.True((long)(await app.ScalarAsync(
            "SELECT count(*) FROM \"Pelrilia\".\"LoginHistory\" WHERE email = @e AND NOT is_success", ("e", app.AdminEmail)))! >= 1);
    }

    [Fact]
    public async Task Unknown_tenant_and_missing_token_are_refused()
    {
        var unknown = await app.Client("no-such-tenant").PostAsJsonAsync("/api/v1/auth/tokens/login", new { email = app.AdminEmail, password = app.AdminPassword });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        var anonymous = await app.Client().GetAsync("/api/v1/operators/SubscriptionPlans/dropdown");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Subscription_plans_can_be_created_listed_read_updated_and_deleted()
    {
        var client = await app.LoginAsync();
        const string plans = "/api/v1/operators/SubscriptionPlans";

        var created = await client.PostAsJsonAsync($"{plans}/create", new { name = "Plan A", price = 12.5m, maxUsers = 10, maxStorageMb = 500 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Data()).GetGuid();

        var list = await (await client.GetAsync($"{plans}/list?pageNumber=1&pageSize=10&searchTerm=Plan A")).Data();
        Assert.Contains(list.GetProperty("data").EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);
        var dropdown = await (await client.GetAsync($"{plans}/dropdown")).Data();
        Assert.Contains(dropdown.EnumerateArray(), p => p.GetProperty("name").GetString() == "Plan A");

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{plans}/{id}", new { id, maxUsers = -5 })).StatusCode);
        var updated = await client.PutAsJsonAsync($"{plans}/{id}", new { id, name = "Plan A+", price = 20m, maxUsers = 20, maxStorageMb = 900 });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var plan = await (await client.GetAsync($"{plans}/{id}")).Data();
        Assert.Equal("Plan A+", plan.GetProperty("name").GetString());
        Assert.Equal(20m, plan.GetProperty("price").GetDecimal());

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{plans}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{plans}/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_plan_without_a_name_is_refused_by_its_validator()
    {
        var client = await app.LoginAsync();

        var response = await client.PostAsJsonAsync("/api/v1/operators/SubscriptionPlans/create", new { name = "", price = 1m, maxUsers = 1, maxStorageMb = 1 });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("'Name' must not be empty.", (await response.Json()).GetProperty("errors").GetProperty("request.Name")[0].GetString());
    }
}
