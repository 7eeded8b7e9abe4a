/*
 * Drives the document-integration API for the ClickHelp, GoogleDrive and SharePoint providers
 * through the Dms routes. The external side is the service at app.StandInUrl, and the tests
 * control its behaviour by writing files under app.StandInData. Syncs run in the background, so
 * the tests wait on sync logs through SyncAsync, WaitForLogAsync and WaitAsync before checking
 * results. The checks cover the API responses, the rows in the Pelrilia schema, the stored file
 * bytes read through IFileStorageService, and the recurring jobs in Hangfire's own set table.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.FileStorage;

namespace Pelrilia.Tests;

[Collection("api")]
public class DocumentIntegrationsTests(ApiFixture app)
{
    [Fact]
    public async Task ClickHelp_integration_is_validated_created_synced_changed_scheduled_and_deleted()
    {
        var client = await app.LoginAsync();
        var clickHelp = app.StandInUrl + "/clickhelp";
        // Ad hoc validation reports a failure in the response body, through errorCode, rather than
        // through the status code.
        var wrongKey = await Validate(client, new { provider = "ClickHelp", baseUrl = clickHelp, username = "api-user", apiKey = "wrong" });
        Assert.Equal("CONNECTION_FAILED", wrongKey.GetProperty("errorCode").GetString());
        // A fresh email is added to google/refused.txt, so validating GoogleDrive with that
        // username fails. AppendAllLines keeps the entries written by earlier runs.
        var email = $"{Guid.NewGuid():N}@sa.example";
        Directory.CreateDirectory(Path.Combine(app.StandInData, "google"));
        File.AppendAllLines(Path.Combine(app.StandInData, "google", "refused.txt"), [email]);
        var refused = await Validate(client, new { provider = "GoogleDrive", baseUrl = app.StandInUrl, username = email, password = ApiFixture.Pem });
        Assert.Equal("CONNECTION_FAILED", refused.GetProperty("errorCode").GetString());
        Assert.True((await Validate(client, new { provider = "ClickHelp", baseUrl = clickHelp, username = "api-user", apiKey = "ch-key" })).GetProperty("isValid").GetBoolean());
        var site = new { provider = "SharePoint", baseUrl = "https://standin.sharepoint.com/sites/standin", username = "tenant", password = "wrong-secret", apiKey = "client" };
        Assert.Equal("CONNECTION_FAILED", (await Validate(client, site)).GetProperty("errorCode").GetString());
        // Only the password differs from the failing SharePoint attempt above, so the password
        // alone decides the outcome.
        Assert.True((await Validate(client, site with { password = "sp-secret" })).GetProperty("isValid").GetBoolean());

        // A unique project id keeps the files from other runs apart. The "-pub" JSON marks a
        // publication of the project, and its PDF holds the bytes "exported".
        var project = "p" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(app.StandInData, "clickhelp"));
        File.WriteAllText(Path.Combine(app.StandInData, "clickhelp", project + ".json"), "{}");
        File.WriteAllText(Path.Combine(app.StandInData, "clickhelp", project + "-pub.json"), $"{{\"parentId\":\"{project}\",\"isPublication\":true}}");
        File.WriteAllText(Path.Combine(app.StandInData, "clickhelp", project + "-pub.pdf"), "exported");
        var (operatorId, _) = await OperatorsTests.CreateAsync(client);
        var body = new { operatorId, name = "Help", provider = "ClickHelp", baseUrl = clickHelp, username = "api-user", apiKey = "ch-key", projectId = project, isAutoSync = false };
        var id = await (await client.PostAsJsonAsync($"{Dms}/create", body)).Data();
        // Changing only the name still gives 409, so the duplicate check does not rest on the
        // name.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Dms}/create", body with { name = "Help 2" })).StatusCode);
        Assert.Contains((await (await client.GetAsync($"{Dms}/list?pageSize=100")).Data()).GetProperty("data").EnumerateArray(), i => i.GetProperty("id").GetGuid() == id.GetGuid());
        Assert.Single((await (await client.GetAsync($"{Dms}/operator/{operatorId}")).Data()).GetProperty("data").EnumerateArray());
        Assert.True((await (await client.PostAsync($"{Dms}/{id}/validate", null)).Data()).GetProperty("isValid").GetBoolean());
        Assert.Equal(1, (await client.SyncAsync(id.GetGuid(), 1)).GetProperty("documentsAdded").GetInt32());
        Assert.Equal("exported", await ReadStoredAsync(id.GetGuid(), project + "-pub.pdf"));

        await (await client.PutAsJsonAsync($"{Dms}/{id}", new { id, name = "Help docs", baseUrl = clickHelp, syncIntervalMinutes = 30, isActive = false })).Data();
        // Storing a wrong apiKey makes validation of the saved integration fail with HTTP_ERROR.
        // This is a different code from the CONNECTION_FAILED returned by ad hoc validation.
        await (await client.PutAsJsonAsync($"{Dms}/{id}/credentials", new { id, apiKey = "wrong" })).Data();
        var integration = await (await client.GetAsync($"{Dms}/{id}")).Data();
        Assert.Equal(("Help docs", 30, false), (integration.GetProperty("name").GetString(), integration.GetProperty("syncIntervalMinutes").GetInt32(), integration.GetProperty("isActive").GetBoolean()));
        Assert.Equal("HTTP_ERROR", (await (await client.PostAsync($"{Dms}/{id}/validate", null)).Data()).GetProperty("errorCode").GetString());

        // The recurring job document-sync-{id} exists only while the integration is both active
        // and auto-synced. Deactivating or deleting it removes the job, and reactivating brings it
        // back.
        await (await client.PostAsJsonAsync($"{Dms}/{id}/active", new { isActive = true })).Data();
        await (await client.PostAsJsonAsync($"{Dms}/{id}/auto-sync", new { isAutoSync = true })).Data();
        Assert.True(await IsScheduledAsync(id.GetGuid()));
        await (await client.PostAsJsonAsync($"{Dms}/{id}/active", new { isActive = false })).Data();
        Assert.False(await IsScheduledAsync(id.GetGuid()));
        await (await client.PostAsJsonAsync($"{Dms}/{id}/active", new { isActive = true })).Data();
        Assert.True(await IsScheduledAsync(id.GetGuid()));
        await (await client.DeleteAsync($"{Dms}/{id}")).Data();
        Assert.False(await IsScheduledAsync(id.GetGuid()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Dms}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Sync_stores_new_changed_and_removed_files_and_their_bytes_from_drive_and_sharepoint()
    {
        var client = await app.LoginAsync();
        // The helper creates a Drive integration whose files hold their own names as content, so
        // "a.pdf" contains "a.pdf".
        var (id, folder, operatorId) = await app.DriveIntegrationAsync(client, false, "a.pdf", "b.pdf");
        var first = await client.SyncAsync(id, 1);
        Assert.Equal((2, "Success"), (first.GetProperty("documentsAdded").GetInt32(), first.GetProperty("status").GetString()));
        Assert.Equal("a.pdf", await ReadStoredAsync(id, "a.pdf"));

        File.WriteAllText(Path.Combine(folder, "a.pdf"), "a.pdf v2");
        // The write time is set five minutes ahead so that the next sync sees a.pdf as modified.
        // Together with the removed b.pdf and the new c.pdf, the second sync should show one add,
        // one update and one delete.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "a.pdf"), DateTime.UtcNow.AddMinutes(5));
        File.Delete(Path.Combine(folder, "b.pdf"));
        File.WriteAllText(Path.Combine(folder, "c.pdf"), "c.pdf");
        // An operator's user syncs his operator's active integration.
        await (await (await app.OperatorUserAsync(client, operatorId)).PostAsJsonAsync($"{Dms}/sync", new { })).Data();
        var second = await client.WaitForLogAsync(id, 2);
        Assert.Equal((1, 1, 1), (second.GetProperty("documentsAdded").GetInt32(), second.GetProperty("documentsUpdated").GetInt32(), second.GetProperty("documentsDeleted").GetInt32()));
        Assert.Equal("a.pdf v2", await ReadStoredAsync(id, "a.pdf"));
        var documents = (await (await client.GetAsync($"{Dms}/{id}/documents?pageSize=10")).Data()).GetProperty("data").EnumerateArray()
            .ToDictionary(d => d.GetProperty("fileName").GetString()!, d => d.GetProperty("isDeleted").GetBoolean());
        // The removed file keeps its row, flagged isDeleted, instead of vanishing from the list.
        Assert.Equal(new Dictionary<string, bool> { ["a.pdf"] = false, ["b.pdf"] = true, ["c.pdf"] = false }, documents);

        Assert.Equal("Root", (await (await client.GetAsync($"{Dms}/{id}/folders")).Data()).GetProperty("data")[0].GetProperty("name").GetString());
        // A second folder row is inserted directly so that the folder route has two entries to
        // page through.
        await app.ScalarAsync("""
            INSERT INTO "Pelrilia"."DocumentIntegrationFolder" ("Id", integration_id, external_folder_id, "Name", "Path", "IsActive", "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
            VALUES (gen_random_uuid(), @i, 'sub', 'Sub', '/Sub', true, @i, now(), @i, @tenant)
            """, ("i", id), ("tenant", app.RootTenant));
        // One page each: two of the three documents, one of the two logs and of the two folders.
        foreach (var (route, count) in new[] { ("documents?pageSize=2", 2), ("sync-logs?pageSize=1", 1), ("folders?pageSize=1", 1) })
        {
            Assert.Equal(count, (await (await client.GetAsync($"{Dms}/{id}/{route}")).Data()).GetProperty("data").GetArrayLength());
        }

        // Other tests add integrations too, so only a lower bound holds.
        Assert.True((await (await client.GetAsync($"{Dms}/health")).Data()).GetProperty("totalIntegrations").GetInt32() >= 1);

        var library = Guid.NewGuid().ToString("N");
        // The SharePoint library is a unique folder holding s.pdf, and baseFolder points the
        // integration at it.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app.StandInData, "sharepoint", library)).FullName, "s.pdf"), "s.pdf");
        var sharePoint = (await (await client.PostAsJsonAsync($"{Dms}/create", new
        {
            operatorId = (await OperatorsTests.CreateAsync(client)).Id, name = "Site", provider = "SharePoint", baseUrl = "https://standin.sharepoint.com/sites/standin",
            username = "tenant", password = "sp-secret", apiKey = "client", baseFolder = library, isAutoSync = false
        })).Data()).GetGuid();
        Assert.Equal(1, (await client.SyncAsync(sharePoint, 1)).GetProperty("documentsAdded").GetInt32());
        // pageSize=1 returns one item even though several integrations exist.
        Assert.Single((await (await client.GetAsync($"{Dms}/list?pageSize=1")).Data()).GetProperty("data").EnumerateArray());
        // The Sync documents route filters by integrationId and pages in the same way.
        Assert.Single((await (await client.GetAsync($"/api/v1/integrations/Sync/documents?pageSize=1&integrationId={id}")).Data()).GetProperty("data").EnumerateArray());
        Assert.Equal("s.pdf", await ReadStoredAsync(sharePoint, "s.pdf"));
    }

    [Fact]
    public async Task A_failed_sync_is_logged_and_resumed_and_a_cancel_stops_a_running_sync()
    {
        var client = await app.LoginAsync();
        // Thirty files keep the sync running long enough for it to be cancelled partway through.
        // Cancelling while no sync is running gives 404.
        var (id, _, _) = await app.DriveIntegrationAsync(client, false, Enumerable.Range(0, 30).Select(i => $"{i}.pdf").ToArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"{Dms}/{id}/sync/cancel", null)).StatusCode);
        await (await client.PostAsJsonAsync($"{Dms}/{id}/sync", new { })).Data();
        var running = await client.WaitForLogAsync(id, 1, "Started");
        await (await client.PostAsync($"{Dms}/{id}/sync/cancel", null)).Data();
        // The job itself marks its end with its own message.
        await WaitAsync(async () => (await client.SyncLogsAsync(id))[0] is var l
            && (l.GetProperty("status").GetString() != "Cancelled" || l.GetProperty("errorMessage").GetString()?.StartsWith("Sync cancelled by user") != true));
        var cancelled = (await client.SyncLogsAsync(id))[0];
        // The cancelled log is the same row that was Started, not a new log.
        Assert.Equal((running.GetProperty("id").GetGuid(), "Cancelled"), (cancelled.GetProperty("id").GetGuid(), cancelled.GetProperty("status").GetString()));

        // Replacing the password with "not a key" makes the next sync end with a Failed log.
        await (await client.PutAsJsonAsync($"{Dms}/{id}/credentials", new { id, password = "not a key" })).Data();
        var failed = await client.SyncAsync(id, 2);
        Assert.Equal("Failed", failed.GetProperty("status").GetString());
        // Resuming is addressed by the failed log's id. It produces a third log with syncType
        // "Resume".
        await (await client.PostAsync($"{Dms}/sync/{failed.GetProperty("id").GetGuid()}/resume", null)).Data();
        Assert.Equal("Resume", (await client.WaitForLogAsync(id, 3)).GetProperty("syncType").GetString());

        await (await client.PostAsJsonAsync($"{Dms}/{id}/active", new { isActive = false })).Data();
        // An inactive integration refuses a manual sync with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Dms}/{id}/sync", new { })).StatusCode);
    }

    [Fact]
    public async Task Drive_poller_recurring_sync_and_log_cleanup_run_through_hangfire()
    {
        var client = await app.LoginAsync();
        var (id, folder, _) = await app.DriveIntegrationAsync(client, true, "auto1.pdf");
        Assert.True(await IsScheduledAsync(id));
        // Triggering the Drive poller picks up the single file of the auto-sync integration.
        RecurringJob.TriggerJob("google-drive-auto-sync");
        await WaitAsync(() => SyncedAsync(client, id, 1));
        // Only the recurring job can fetch this one: the poller's next turn is a day away.
        File.WriteAllText(Path.Combine(folder, "auto2.pdf"), "auto2");
        // The per-integration recurring job syncs the second file, and every log it writes is
        // typed AutoSync.
        RecurringJob.TriggerJob($"document-sync-{id}");
        await WaitAsync(() => SyncedAsync(client, id, 2));
        Assert.All(await client.SyncLogsAsync(id), l => Assert.Equal("AutoSync", l.GetProperty("syncType").GetString()));

        var logs = await client.SyncLogsAsync(id);
        // As elsewhere in these tests, logs[0] is taken as the newest log and logs[^1] as the
        // oldest.
        var (abandoned, old) = (logs[0].GetProperty("id").GetGuid(), logs[^1].GetProperty("id").GetGuid());
        // The newest log is made to look stuck in Started for three hours. The cleanup endpoint
        // then marks it Failed.
        await app.ScalarAsync("UPDATE \"Pelrilia\".\"DocumentSyncLog\" SET \"Status\" = 'Started', started_at = now() - interval '3 hours' WHERE \"Id\" = @id", ("id", abandoned));
        await (await client.PostAsync($"{Dms}/cleanup-abandoned-syncs", null)).Data();
        Assert.Equal("Failed", (await client.SyncLogsAsync(id)).Single(l => l.GetProperty("id").GetGuid() == abandoned).GetProperty("status").GetString());
        // The oldest log is pushed 100 days back, and the sync-log-cleanup job deletes it.
        await app.ScalarAsync("UPDATE \"Pelrilia\".\"DocumentSyncLog\" SET started_at = now() - interval '100 days' WHERE \"Id\" = @id", ("id", old));
        RecurringJob.TriggerJob("sync-log-cleanup");
        await WaitAsync(async () => (await client.SyncLogsAsync(id)).All(l => l.GetProperty("id").GetGuid() != old));
    }

    /// <summary>True once the integration has this many documents and its newest sync has ended.</summary>
    private async Task<bool> SyncedAsync(HttpClient client, Guid id, long documents) =>
        (long)(await app.ScalarAsync("SELECT count(*) FROM \"Pelrilia\".\"SyncedDocument\" WHERE integration_id = @i", ("i", id)))! == documents
        && (await client.SyncLogsAsync(id))[0].GetProperty("status").GetString() != "Started";

    /// <summary>
    /// Posts credentials to the ad hoc validate route and returns the unwrapped response data.
    /// </summary>
    private static async Task<JsonElement> Validate(HttpClient client, object body) =>
        await (await client.PostAsJsonAsync($"{Dms}/validate", body)).Data();

    private async Task<string> ReadStoredAsync(Guid integrationId, string fileName)
    {
        // Looks up the storage key of the synced row for this integration and file name. The
        // non-null cast assumes the row exists.
        var key = (string)(await app.ScalarAsync(
            "SELECT \"StorageKey\" FROM \"Pelrilia\".\"SyncedDocument\" WHERE integration_id = @i AND \"FileName\" = @f", ("i", integrationId), ("f", fileName)))!;
        using var scope = app.Services.CreateScope();
        // The bytes are read through the application's own file storage in a fresh scope, so the
        // test checks what was actually stored.
        await using var stream = await scope.ServiceProvider.GetRequiredService<IFileStorageService>().GetFileStreamAsync(key);
        return await new StreamReader(stream).ReadToEndAsync();
    }

    private async Task<bool> IsScheduledAsync(Guid id) =>
        (long)(await app.ScalarAsync("SELECT count(*) FROM hangfire.set WHERE key = 'recurring-jobs' AND value = @v", ("v", $"document-sync-{id}")))! == 1;
}
