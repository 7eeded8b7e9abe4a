using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class MobileSyncTests(ApiFixture app)
{
    private const string Sync = "/api/v1/integrations/Sync";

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
        await admin.SyncAsync(integration, 2);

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
    public async Task Delta_pages_go_on_after_the_newest_sync_of_the_last_page()
    {
        var (admin, user, integration, folder, _) = await SyncedOperatorAsync("a.pdf");
        foreach (var file in new[] { "b.pdf", "c.pdf" })
        {
            File.WriteAllText(Path.Combine(folder, file), file);
            File.SetLastWriteTimeUtc(Path.Combine(folder, file), DateTime.UtcNow.AddMinutes(5));
        }

        await admin.SyncAsync(integration, 2);
        var first = await DeltaAsync(user, "?deviceId=d1&pageSize=2");
        Assert.True(first.GetProperty("hasMore").GetBoolean());
        var second = await DeltaAsync(user, "?deviceId=d1&pageSize=2");
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf"], Names(first).Concat(Names(second)).Order());
        Assert.False(second.GetProperty("hasMore").GetBoolean());

        // Paged by continuation token from a fixed time, with b and c synced at the same instant.
        await app.ScalarAsync("UPDATE \"Pelrilia\".\"SyncedDocument\" SET \"SyncedAt\" = (SELECT max(\"SyncedAt\") FROM \"Pelrilia\".\"SyncedDocument\" WHERE integration_id = @i)"
            + " WHERE integration_id = @i AND \"FileName\" IN ('b.pdf', 'c.pdf')", ("i", integration));
        var since = $"?pageSize=2&lastSyncTimestamp={DateTime.UtcNow.AddHours(-1):O}";
        var names = new List<string>();
        var page = await DeltaAsync(user, since);
        names.AddRange(Names(page));
        for (var calls = 1; calls < 4 && page.GetProperty("hasMore").GetBoolean(); calls++)
        {
            page = await DeltaAsync(user, since + $"&continuationToken={Uri.EscapeDataString(page.GetProperty("nextPageToken").GetString()!)}");
            names.AddRange(Names(page));
        }

        Assert.Equal(["a.pdf", "b.pdf", "c.pdf"], names.Order());
    }

    [Fact]
    public async Task A_document_downloads_with_its_bytes_only_for_a_user_its_roles_may_see()
    {
        var (admin, user, integration, _, operatorId) = await SyncedOperatorAsync("a.pdf", "b.pdf");
        var ids = await IdsAsync(admin, integration);
        var download = await user.GetAsync($"{Sync}/documents/{ids["a.pdf"]}/download");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal(("application/pdf", "a.pdf"), (download.Content.Headers.ContentType!.MediaType, await download.Content.ReadAsStringAsync()));

        var role = await OperatorsTests.DefaultRoleAsync(admin, operatorId);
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

        foreach (var id in ids.Values)
        {
            await (await user.PostAsJsonAsync($"{Sync}/documents/{id}/favorite", new { isFavorite = true })).Data();
        }

        var page = await (await user.GetAsync($"{Sync}/documents/favorites?pageSize=1")).Data();
        var next = await (await user.GetAsync($"{Sync}/documents/favorites?pageSize=1&continuationToken={Uri.EscapeDataString(page.GetProperty("nextPageToken").GetString()!)}")).Data();
        Assert.Equal(ids.Values.Order(), new[] { page, next }.SelectMany(p => p.GetProperty("favoriteDocuments").EnumerateArray()).Select(d => d.GetProperty("id").GetGuid()).Order());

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
        var (integration, folder, operatorId) = await app.DriveIntegrationAsync(admin, false, files);
        await admin.SyncAsync(integration, 1);
        var role = await admin.GetFromJsonAsync<JsonElement>($"/api/v1/users/Roles/{await OperatorsTests.DefaultRoleAsync(admin, operatorId)}");
        return (admin, await app.OperatorUserAsync(admin, operatorId, role.GetProperty("identityName").GetString()!), integration, folder, operatorId);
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
