/*
 * Tests for bulletins and publication categories, driven over HTTP by the login user and by users
 * created for single operators. Bulletins are created from a PDF upload and then checked for file
 * storage and replacement, the notification row written on create, the enabled flag and
 * cross-operator refusals. Categories are tied to a document integration seeded with SQL, together
 * with a folder and two synced documents. A role's document grant then decides the per-role
 * counts. The tests also cover one default category per integration and refusals for another
 * operator's user.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class PublicationsTests(ApiFixture app)
{
    private const string Bulletins = "/api/v1/publications/Bulletins";
    private const string Categories = "/api/v1/publications/PublicationCategories";

    [Fact]
    public async Task Bulletins_are_created_with_a_pdf_listed_replaced_toggled_and_deleted()
    {
        var admin = await app.LoginAsync();
        var (op, _) = await OperatorsTests.CreateAsync(admin);
        var opAdmin = await app.OperatorUserAsync(admin, op);

        // A bulletin whose upload is a .txt file is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"{Bulletins}/create", Form(("operatorId", op), ("file", new Upload("notes.txt", "notes.txt"))))).StatusCode);
        var (other, _) = await OperatorsTests.CreateAsync(admin);
        // An operator's user creating a bulletin for another operator gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await opAdmin.PostAsync($"{Bulletins}/create", Form(("operatorId", other), ("file", new Upload("x.pdf", "x.pdf"))))).StatusCode);

        // A bulletin created by the operator's own user is readable by the login user; it starts
        // enabled, and its operatorName is the "Op ..." name from CreateAsync.
        var id = await opAdmin.PostAsync($"{Bulletins}/create", Form(("operatorId", op), ("title", "Winter ops"), ("file", new Upload("first.pdf", "first.pdf")))).CreatedAsync();
        var bulletin = await (await admin.GetAsync($"{Bulletins}/{id}")).Data();
        var firstUrl = bulletin.GetProperty("fileUrl").GetString()!;
        Assert.Equal("first.pdf", await admin.GetStringAsync(firstUrl));
        Assert.True(bulletin.GetProperty("isEnabled").GetBoolean());
        Assert.StartsWith("Op ", bulletin.GetProperty("operatorName").GetString());
        // Creating a bulletin writes exactly one Publication notification for the operator whose
        // payload entity_id is the bulletin id.
        Assert.Equal(1L, await app.ScalarAsync("SELECT count(*) FROM \"Pelrilia\".\"Notification\" WHERE operator_id = @o AND module = 'Publication' AND payload->>'entity_id' = @id",
            ("o", op), ("id", id.ToString())));

        var list = await (await admin.GetAsync($"{Bulletins}/list?pageNumber=1&pageSize=10&operatorId={op}")).Data();
        Assert.Equal(id, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());
        // A user of another operator listing this operator's bulletins gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await app.OperatorUserAsync(admin, other)).GetAsync($"{Bulletins}/list?operatorId={op}")).StatusCode);

        // Replacing the file stores it under a new URL and removes the first file, which then
        // returns 404.
        var updated = await opAdmin.PutAsync($"{Bulletins}/{id}", Form(("id", id), ("operatorId", op), ("title", "Spring ops"), ("file", new Upload("second.pdf", "second.pdf"))));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        bulletin = await (await admin.GetAsync($"{Bulletins}/{id}")).Data();
        Assert.Equal("Spring ops", bulletin.GetProperty("title").GetString());
        var secondUrl = bulletin.GetProperty("fileUrl").GetString()!;
        Assert.Equal("second.pdf", await admin.GetStringAsync(secondUrl));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(firstUrl)).StatusCode);

        // An update carrying only isEnabled keeps the title "Spring ops".
        Assert.Equal(HttpStatusCode.OK, (await opAdmin.PutAsync($"{Bulletins}/{id}", Form(("id", id), ("operatorId", op), ("isEnabled", "true")))).StatusCode);
        Assert.Equal("Spring ops", (await (await admin.GetAsync($"{Bulletins}/{id}")).Data()).GetProperty("title").GetString());
        // Toggling turns the enabled bulletin off, so it shows up in the isEnabled=false list.
        Assert.Equal(HttpStatusCode.OK, (await opAdmin.PostAsync($"{Bulletins}/{id}/toggle-enabled", null)).StatusCode);
        var disabled = await (await admin.GetAsync($"{Bulletins}/list?pageNumber=1&pageSize=10&operatorId={op}&isEnabled=false")).Data();
        Assert.Equal(id, Assert.Single(disabled.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());

        // Delete removes the bulletin record and its stored file.
        Assert.Equal(HttpStatusCode.OK, (await opAdmin.DeleteAsync($"{Bulletins}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Bulletins}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(secondUrl)).StatusCode);
    }

    [Fact]
    public async Task Publication_categories_are_kept_per_operator_integration_with_document_counts_per_role()
    {
        var admin = await app.LoginAsync();
        var (op, _) = await OperatorsTests.CreateAsync(admin);
        var (other, _) = await OperatorsTests.CreateAsync(admin);
        var role = await OperatorsTests.DefaultRoleAsync(admin, op);
        var otherRole = await OperatorsTests.DefaultRoleAsync(admin, other);
        // Seeds a document integration named "Manuals" for the operator and returns its Id, which
        // the categories below reference.
        var integration = (Guid)(await app.ScalarAsync(
            """
            INSERT INTO "Pelrilia"."DocumentIntegration" ("Id", operator_id, "Name", "Provider", "BaseUrl", "Username", "EncryptedPassword", "ApiKey", "ProjectId", "BaseFolder", "RefreshToken", "IsActive", "IsAutoSync", "SyncIntervalMinutes", "FailedSyncAttempts", allowed_file_types, "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
            VALUES (gen_random_uuid(), @op, 'Manuals', 'ClickHelp', '', '', '', '', '', '', '', true, false, 60, 0, '', @op, now(), @op, @tenant) RETURNING "Id"
            """, ("op", op), ("tenant", app.RootTenant)))!;

        // An integrationId that matches no integration is refused with 400.
        var missing = await admin.PostAsJsonAsync($"{Categories}/create", new { operatorId = op, integrationId = Guid.NewGuid(), name = "Lost" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var first = await CreateCategoryAsync(admin, op, integration, "Checklists", true);
        var second = await CreateCategoryAsync(admin, op, integration, "Bulletins", false);

        // Two documents of the first category; the operator's role sees one of them.
        var (seen, unseen) = (Guid.NewGuid(), Guid.NewGuid());
        // One statement inserts a root folder and then, through unnest, one synced document for
        // each of the two ids, both in the first category; each id is also used, as text, for its
        // external document id.
        await app.ScalarAsync(
            """
            WITH f AS (INSERT INTO "Pelrilia"."DocumentIntegrationFolder" ("Id", integration_id, external_folder_id, "Name", parent_folder_id, "Path", "IsActive", "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                VALUES (gen_random_uuid(), @i, 'root', 'root', '', '/', true, @i, now(), @i, @tenant) RETURNING "Id")
            INSERT INTO "Pelrilia"."SyncedDocument" ("Id", integration_id, folder_id, external_document_id, "Title", "FileName", "ContentType", "FileSize", "StorageKey", "Checksum", external_updated_at, "SyncedAt", publication_category_id, "CreatedBy", "CreatedOn", "LastModifiedBy", "TenantId")
                SELECT d, @i, f."Id", d::text, 'Doc', 'doc.pdf', 'application/pdf', 1, 'k', 'c', now(), now(), @c, @i, now(), @i, @tenant FROM f, unnest(ARRAY[@a, @b]) AS d
            """, ("i", integration), ("c", first), ("a", seen), ("b", unseen), ("tenant", app.RootTenant));
        // Grants the role one of the two documents; the response body is read as an int and must
        // be 1.
        Assert.Equal(1, await (await admin.PostAsJsonAsync($"/api/v1/users/Roles/{role}/documents", new { documentIds = new[] { seen } })).Content.ReadFromJsonAsync<int>());

        // The list comes back sorted by name, so "Bulletins", created second, comes first;
        // Checklists counts 1 of its 2 documents because the role was granted only one.
        var list = (await (await admin.GetAsync($"{Categories}/list?pageNumber=1&pageSize=10&operatorId={op}&roleId={role}")).Data()).GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(["Bulletins", "Checklists"], list.Select(c => c.GetProperty("name").GetString()));
        Assert.Equal([0, 1], list.Select(c => c.GetProperty("totalDocumentsForRole").GetInt32()));
        // Asking for counts with a role of another operator gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync($"{Categories}/list?operatorId={op}&roleId={otherRole}")).StatusCode);

        // A category read returns its integration's name and its default flag.
        var category = await (await admin.GetAsync($"{Categories}/{first}")).Data();
        Assert.Equal("Manuals", category.GetProperty("integrationName").GetString());
        Assert.True(category.GetProperty("isDefault").GetBoolean());

        // Making the second one the default clears the first.
        var updated = await admin.PutAsJsonAsync($"{Categories}/{second}", new { id = second, name = "News", isActive = true, isDefault = true });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        // After the update the dropdown for this integration shows the renamed "News" as default
        // and "Checklists" as no longer default.
        var dropdown = (await (await admin.GetAsync($"{Categories}/dropdown?operatorId={op}&integrationId={integration}")).Data()).EnumerateArray()
            .ToDictionary(c => c.GetProperty("name").GetString()!, c => c.GetProperty("isDefault").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["Checklists"] = false, ["News"] = true }, dropdown);

        // Another operator's user can list its own categories but gets 403 on this operator's list
        // and 401 on a delete, and the category still exists afterwards.
        var otherAdmin = await app.OperatorUserAsync(admin, other);
        Assert.Equal(HttpStatusCode.OK, (await otherAdmin.GetAsync($"{Categories}/list?operatorId={other}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await otherAdmin.GetAsync($"{Categories}/list?operatorId={op}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await otherAdmin.DeleteAsync($"{Categories}/{first}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"{Categories}/{first}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Categories}/{second}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Categories}/{second}")).StatusCode);
    }

    /// <summary>
    /// Creates a publication category for the operator and integration and returns the new id.
    /// </summary>
    private static Task<Guid> CreateCategoryAsync(HttpClient client, Guid op, Guid integration, string name, bool isDefault) =>
        client.PostAsJsonAsync($"{Categories}/create", new { operatorId = op, integrationId = integration, name, isDefault }).CreatedAsync();
}
