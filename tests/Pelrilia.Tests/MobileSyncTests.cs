using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class MobileSyncTests(ApiFixture app)
{
    private const string Sync = "/api/v1/integrations/Sync";
    private const string Dms = "/api/v1/integrations/DMS";

    [Fact]
    public async Task Delta_sync_returns_all_first_then_only_changes_per_device()
    {
        var (admin, user, integration, folder, _) = await SyncedOperatorAsync("a.pdf", "b.pdf");
        var first = await DeltaAsync(user, "?deviceId=d1");
        Assert.Equal(["a.pdf", "b.pdf"], Names(first));
        var removed = (await IdsAsync(admin, integration))["b.pdf"];

        File.WriteAllText(Path.Combine(folder, "a.pdf"), "a.pdf v2");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "a.pdf"), DateTime.UtcNow.AddMinutes(5));
        File.Delete(Path.Combine(folder, "b.pdf"));
        File.WriteAllText(Path.Combine(folder, "c.pdf"), "c.pdf");
        await SyncAsync(admin, integration, 2);

        var byDevice = await DeltaAsync(user, "?deviceId=d1");
        var byTimestamp = await DeltaAsync(user, $"?lastSyncTimestamp={first.GetProperty("syncTimestamp").GetDateTime():O}".Replace("+", "%2B"));
        foreach (var delta in new[] { byDevice, byTimestamp })
        {
            Assert.Equal(["a.pdf", "c.pdf"], Names(delta));
            Assert.Equal([removed], delta.GetProperty("deletedFileIds").EnumerateArray().Select(d => d.GetGuid()));
        }

        Assert.Empty(Names(await DeltaAsync(user, "?deviceId=d1")));
        Assert.Equal(["a.pdf", "c.pdf"], Names(await DeltaAsync(user, "?deviceId=d2")));
    }

    [Fact]
    public async Task A_document_downloads_with_its_bytes_only_for_a_user_its_roles_may_see()
    {
        var (admin, user, integration, _, operatorId) = await SyncedOperatorAsync("a.pdf", "b.pdf");
        var ids = await IdsAsync(admin, integration);
        var download = await user.GetAsync($"{Sync}/documents/{ids["a.pdf"]}/download");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(("application/pdf", "a.pdf"), (download.Content.Headers.ContentType!.MediaType, await download.Content.ReadAsStringAsync()));

        var role = (await (await admin.GetAsync($"/api/v1/operators/{operatorId}")).Data()).GetProperty("defaultRoleId").GetString();
        var removed = await admin.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/users/Roles/{role}/documents") { Content = JsonContent.Create(new { documentIds = new[] { ids["b.pdf"] } }) });
        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync($"{Sync}/documents/{ids["b.pdf"]}/download")).StatusCode);
        Assert.Equal(["a.pdf"], Names(await DeltaAsync(user, "")));
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"{Sync}/documents/{Guid.NewGuid()}/download")).StatusCode);
    }

    [Fact]
    public async Task Favorite_completed_and_mobile_flags_are_set_and_cleared()
    {
        var (admin, user, integration, _, _) = await SyncedOperatorAsync("a.pdf", "b.pdf");
        var ids = await IdsAsync(admin, integration);
        var a = ids["a.pdf"];
        await (await user.PostAsJsonAsync($"{Sync}/documents/{a}/favorite", new { isFavorite = true })).Data();
        await (await user.PostAsJsonAsync($"{Sync}/documents/{a}/complete", new { isCompleted = true })).Data();
        var favorite = Assert.Single((await FavoritesAsync(user)).EnumerateArray());
        Assert.Equal((a, true, true), (favorite.GetProperty("id").GetGuid(), favorite.GetProperty("isFavorite").GetBoolean(), favorite.GetProperty("isCompleted").GetBoolean()));
        await (await user.PostAsJsonAsync($"{Sync}/documents/{a}/complete", new { isCompleted = false })).Data();
        Assert.False((await FavoritesAsync(user))[0].GetProperty("isCompleted").GetBoolean());
        await (await user.PostAsJsonAsync($"{Sync}/documents/{a}/favorite", new { isFavorite = false })).Data();
        Assert.Empty((await FavoritesAsync(user)).EnumerateArray());

        await (await admin.PostAsJsonAsync($"{Sync}/documents/{a}", new { isEnabledForMobile = false })).Data();
        Assert.Equal(["b.pdf"], Names(await DeltaAsync(user, "")));
        await (await admin.PostAsJsonAsync($"{Sync}/documents/{a}", new { isEnabledForMobile = true })).Data();
        Assert.Equal(["a.pdf", "b.pdf"], Names(await DeltaAsync(user, "")));

        var (otherAdmin, _, _, _, _) = await SyncedOperatorAsync("x.pdf");
        var other = await (await otherAdmin.GetAsync($"{Sync}/documents?pageSize=100&searchString=x.pdf")).Data();
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.PostAsJsonAsync($"{Sync}/documents/{other.GetProperty("data")[0].GetProperty("id")}/favorite", new { isFavorite = true })).StatusCode);
    }

    [Fact]
    public async Task Staff_list_synced_documents_and_set_their_publication_category_one_or_in_bulk()
    {
        var (admin, _, integration, _, operatorId) = await SyncedOperatorAsync("a.pdf", "b.pdf");
        var ids = await IdsAsync(admin, integration);
        var category = await CategoryAsync(admin, operatorId, integration);
        await (await admin.PutAsJsonAsync($"{Sync}/documents/{ids["a.pdf"]}/publication-category", new { publicationCategoryId = category })).Data();
        Assert.Equal([category], (await DocumentsAsync(admin, $"integrationId={integration}&publicationCategoryId={category}")).Select(d => d.GetProperty("publicationCategoryId").GetGuid()));

        var all = new { documentIds = ids.Values.ToArray(), publicationCategoryId = (Guid?)category };
        Assert.Equal(2, (await (await admin.PutAsJsonAsync($"{Sync}/documents/publication-category/bulk", all)).Data()).GetInt32());
        Assert.Equal(2, (await DocumentsAsync(admin, $"publicationCategoryId={category}")).Count);
        await (await admin.PutAsJsonAsync($"{Sync}/documents/publication-category/bulk", all with { publicationCategoryId = null })).Data();
        Assert.Empty(await DocumentsAsync(admin, $"publicationCategoryId={category}"));

        var (_, _, otherIntegration, _, otherOperator) = await SyncedOperatorAsync("x.pdf");
        var foreign = await CategoryAsync(admin, otherOperator, otherIntegration);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"{Sync}/documents/{ids["a.pdf"]}/publication-category", new { publicationCategoryId = foreign })).StatusCode);
    }

    /// <summary>A new operator with a Google Drive integration synced from a new stand-in folder, and a user of its default role.</summary>
    private async Task<(HttpClient Admin, HttpClient User, Guid Integration, string Folder, Guid OperatorId)> SyncedOperatorAsync(params string[] files)
    {
        var admin = await app.LoginAsync();
        var name = Guid.NewGuid().ToString("N");
        var folder = Directory.CreateDirectory(Path.Combine(app.StandInData, "drive", name)).FullName;
        foreach (var file in files)
        {
            File.WriteAllText(Path.Combine(folder, file), file);
        }

        using var form = new MultipartFormDataContent { { new StringContent("Op " + name[..12]), "Name" }, { new StringContent(name[..12]), "Code" } };
        var operatorId = (await (await admin.PostAsync("/api/v1/operators/create", form)).Data()).GetGuid();
        var integration = (await (await admin.PostAsJsonAsync($"{Dms}/create", new
        {
            operatorId, name = "Drive", provider = "GoogleDrive", baseUrl = app.StandInUrl, username = "sync@sa.example",
            password = RSA.Create(2048).ExportRSAPrivateKeyPem(), projectId = name, isAutoSync = false
        })).Data()).GetGuid();
        await SyncAsync(admin, integration, 1);

        var role = (await (await admin.GetAsync($"/api/v1/operators/{operatorId}")).Data()).GetProperty("defaultRoleId").GetString();
        var roleName = (await admin.GetFromJsonAsync<JsonElement>($"/api/v1/users/Roles/{role}")).GetProperty("identityName").GetString()!;
        using var user = new MultipartFormDataContent
        {
            { new StringContent("First"), "firstName" }, { new StringContent("Last"), "lastName" }, { new StringContent($"{name}@tenant.example"), "email" },
            { new StringContent(name), "userName" }, { new StringContent("Secret123"), "password" }, { new StringContent(roleName), "roleName" },
            { new StringContent(operatorId.ToString()), "operatorId" }
        };
        Assert.True((await admin.PostAsync("/api/v1/users/create", user)).IsSuccessStatusCode);
        return (admin, await app.LoginAsync($"{name}@tenant.example", "Secret123"), integration, folder, operatorId);
    }

    /// <summary>Syncs the integration and waits for its <paramref name="count"/>th sync to end.</summary>
    private static async Task SyncAsync(HttpClient admin, Guid integration, int count)
    {
        await (await admin.PostAsJsonAsync($"{Dms}/{integration}/sync", new { })).Data();
        for (var i = 0; i < 120; i++)
        {
            var logs = (await (await admin.GetAsync($"{Dms}/{integration}/sync-logs?pageSize=50")).Data()).GetProperty("data").EnumerateArray().ToList();
            if (logs.Count == count && logs.All(l => l.GetProperty("status").GetString() != "Started"))
            {
                return;
            }

            await Task.Delay(500);
        }

        Assert.Fail("sync timed out");
    }

    private static async Task<Dictionary<string, Guid>> IdsAsync(HttpClient admin, Guid integration) =>
        (await DocumentsAsync(admin, $"integrationId={integration}")).ToDictionary(d => d.GetProperty("fileName").GetString()!, d => d.GetProperty("id").GetGuid());

    private static async Task<List<JsonElement>> DocumentsAsync(HttpClient client, string query) =>
        (await (await client.GetAsync($"{Sync}/documents?pageSize=100&{query}")).Data()).GetProperty("data").EnumerateArray().ToList();

    private static async Task<JsonElement> DeltaAsync(HttpClient user, string query) =>
        await (await user.GetAsync($"{Sync}/delta{query}")).Data();

    private static async Task<JsonElement> FavoritesAsync(HttpClient user) =>
        (await (await user.GetAsync($"{Sync}/documents/favorites")).Data()).GetProperty("favoriteDocuments");

    private static List<string> Names(JsonElement delta) =>
        delta.GetProperty("newFiles").EnumerateArray().Select(d => d.GetProperty("fileName").GetString()!).Order().ToList();

    private static async Task<Guid> CategoryAsync(HttpClient admin, Guid operatorId, Guid integration) =>
        (await (await admin.PostAsJsonAsync("/api/v1/publications/PublicationCategories/create", new { operatorId, integrationId = integration, name = "Manuals" })).Data()).GetGuid();
}
