/*
 * Exercises the directory API end to end, covering links, contacts and emergency content. Each
 * entity goes through create, read, filtered listing, partial update, activation toggles and
 * delete. The tests log in as an admin, create fresh operators through OperatorsTests so that
 * their data does not collide inside the shared "api" fixture, and act as operator users to check
 * per-operator ownership. Some assertions read the database directly through app.ScalarAsync, for
 * example the notification rows written on create.
 */
using System.Net;
using System.Net.Http.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class DirectoryTests(ApiFixture app)
{
    private const string Links = "/api/v1/directory/Links";
    private const string Contacts = "/api/v1/directory/Contacts";
    private const string Content = "/api/v1/directory/EmergencyContent";

    /// <summary>
    /// Counts the Notification rows for one operator and module straight from the database.
    /// PostgreSQL's count(*) returns bigint, which is why the result is cast to long.
    /// </summary>
    private async Task<long> NotificationsAsync(Guid operatorId, string module) =>
        (long)(await app.ScalarAsync("SELECT count(*) FROM \"Pelrilia\".\"Notification\" WHERE operator_id = @o AND module = @m", ("o", operatorId), ("m", module)))!;

    [Fact]
    public async Task Links_are_created_with_an_icon_read_listed_by_category_updated_toggled_and_deleted()
    {
        var admin = await app.LoginAsync();
        // Two operators are created: op is owned by the test user, and other exists only to prove
        // that the user cannot touch it.
        var (op, _) = await OperatorsTests.CreateAsync(admin);
        var (other, _) = await OperatorsTests.CreateAsync(admin);
        var user = await app.OperatorUserAsync(admin, op);

        // The link is sent as a multipart form with a file part. CreatedAsync yields the new id.
        var id = await user.PostAsync($"{Links}/create",
            Form(("operatorId", op), ("title", "Weather"), ("url", "https://wx.example/"), ("category", "Ops"), ("icon", new Upload("icon.png", "link-icon", "image/png")))).CreatedAsync();
        // Creating a link writes exactly one notification for the operator under the "Link"
        // module.
        Assert.Equal(1, await NotificationsAsync(op, "Link"));
        var link = await (await user.GetAsync($"{Links}/{id}")).Data();
        // Following iconUrl returns the uploaded bytes, so the icon was stored and is served back.
        Assert.Equal("link-icon", await user.GetStringAsync(link.GetProperty("iconUrl").GetString()));
        // The first link of a fresh operator gets sort order 1.
        Assert.Equal(1, link.GetProperty("sortOrder").GetInt32());

        // An ftp URL is rejected with 400, so only some URL schemes are accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsync($"{Links}/create", Form(("operatorId", op), ("title", "Ftp"), ("url", "ftp://wx.example/")))).StatusCode);
        // Creating a link for an operator the user does not belong to yields 401 rather than 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.PostAsync($"{Links}/create", Form(("operatorId", other), ("title", "X"), ("url", "https://x.example/")))).StatusCode);

        var list = await (await user.GetAsync($"{Links}/list?operatorId={op}")).Data();
        Assert.Equal(id, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());
        // The category route filters on the category name: "Ops" matches the one link and "Other"
        // matches nothing.
        Assert.Single(await user.ListAsync($"{Links}/category/Ops?operatorId={op}"));
        Assert.Empty(await user.ListAsync($"{Links}/category/Other?operatorId={op}"));

        Assert.Equal(HttpStatusCode.OK, (await user.PutAsync($"{Links}/{id}", Form(("id", id), ("title", "Forecast")))).StatusCode);
        link = await (await user.GetAsync($"{Links}/{id}")).Data();
        Assert.Equal(("Forecast", "https://wx.example/"), (link.GetProperty("title").GetString(), link.GetProperty("url").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await user.PostAsync($"{Links}/{id}/deactivate", null)).StatusCode);
        // A deactivated link drops out of a list filtered with isActive=true.
        Assert.Empty((await (await user.GetAsync($"{Links}/list?operatorId={op}&isActive=true")).Data()).GetProperty("data").EnumerateArray());
        // Only the owning operator's user may reactivate the link. A user of the other operator
        // gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await (await app.OperatorUserAsync(admin, other)).PostAsync($"{Links}/{id}/activate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsync($"{Links}/{id}/activate", null)).StatusCode);
        Assert.True((await (await user.GetAsync($"{Links}/{id}")).Data()).GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"{Links}/{id}")).StatusCode);
        // After the delete, reading the link returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"{Links}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Contacts_are_created_read_by_type_emergency_quick_call_and_operator_updated_toggled_and_deleted()
    {
        var admin = await app.LoginAsync();
        var (op, _) = await OperatorsTests.CreateAsync(admin);
        await app.OperatorUserAsync(admin, op);

        var desk = await admin.PostAsync($"{Contacts}/create", Form(("operatorId", op), ("name", "Desk"), ("icon", new Upload("icon.png", "desk-icon", "image/png")))).CreatedAsync();
        Assert.Equal(1, await NotificationsAsync(op, "Contact"));
        // The Quick and Emergency contacts both take grid position 3, so the same position may be
        // reused across types.
        var quick = await admin.PostAsync($"{Contacts}/create",
            Form(("operatorId", op), ("name", "Boss"), ("type", "Quick"), ("phone", "+100"), ("gridPosition", 3))).CreatedAsync();
        var sos = await admin.PostAsync($"{Contacts}/create",
            Form(("operatorId", op), ("name", "SOS"), ("type", "Emergency"), ("phone", "112"), ("gridPosition", 3))).CreatedAsync();

        // A second contact of an existing type at the same grid position is rejected, so a
        // position is unique within a type for the operator.
        foreach (var type in new[] { "Quick", "Emergency" })
        {
            var taken = await admin.PostAsync($"{Contacts}/create", Form(("operatorId", op), ("name", "Twin"), ("type", type), ("phone", "1"), ("gridPosition", 3)));
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        }

        // A Quick contact without a phone is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"{Contacts}/create", Form(("operatorId", op), ("name", "NoPhone"), ("type", "Quick")))).StatusCode);

        var contact = await (await admin.GetAsync($"{Contacts}/{desk}")).Data();
        Assert.Equal(("Operator", "desk-icon"), (contact.GetProperty("type").GetString(), await admin.GetStringAsync(contact.GetProperty("iconUrl").GetString())));
        var list = await (await admin.GetAsync($"{Contacts}/list?operatorId={op}")).Data();
        // Only the three valid contacts were stored. The rejected posts left nothing behind.
        Assert.Equal(3, list.GetProperty("totalCount").GetInt32());
        Assert.Equal(quick, Assert.Single(await admin.ListAsync($"{Contacts}/type/Quick?operatorId={op}")).GetProperty("id").GetGuid());
        // The emergency, quick-call and operator routes each return only the contact of their own
        // type.
        Assert.Equal(sos, Assert.Single(await admin.ListAsync($"{Contacts}/emergency?operatorId={op}")).GetProperty("id").GetGuid());
        Assert.Equal(quick, Assert.Single(await admin.ListAsync($"{Contacts}/quick-call?operatorId={op}")).GetProperty("id").GetGuid());
        Assert.Equal(desk, Assert.Single(await admin.ListAsync($"{Contacts}/operator/{op}")).GetProperty("id").GetGuid());

        // The update keeps the contact's own grid position 3 and still succeeds, so the uniqueness
        // check ignores the contact being updated.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"{Contacts}/{quick}", Form(("id", quick), ("name", "Chief"), ("gridPosition", 3)))).StatusCode);
        Assert.Equal("Chief", (await (await admin.GetAsync($"{Contacts}/{quick}")).Data()).GetProperty("name").GetString());

        // This user belongs to a third operator and gets 401 for both deactivate and activate.
        var stranger = await app.OperatorUserAsync(admin, (await OperatorsTests.CreateAsync(admin)).Id);
        foreach (var action in new[] { "deactivate", "activate" })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PostAsync($"{Contacts}/{quick}/{action}", null)).StatusCode);
        }

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Contacts}/{quick}/deactivate", null)).StatusCode);
        // A deactivated quick contact leaves the quick-call list and returns to it once it is
        // activated again.
        Assert.Empty(await admin.ListAsync($"{Contacts}/quick-call?operatorId={op}"));
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Contacts}/{quick}/activate", null)).StatusCode);
        Assert.Single(await admin.ListAsync($"{Contacts}/quick-call?operatorId={op}"));

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Contacts}/{desk}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Contacts}/{desk}")).StatusCode);
    }

    [Fact]
    public async Task Emergency_content_is_created_listed_read_updated_toggled_and_deleted()
    {
        var admin = await app.LoginAsync();
        var (op, _) = await OperatorsTests.CreateAsync(admin);

        // Emergency content is posted as JSON rather than as a form.
        var id = await admin.PostAsJsonAsync($"{Content}/create", new { operatorId = op, lang = "en", title = "Fire", content = "Leave now." }).CreatedAsync();
        // A body with an empty lang and no content is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"{Content}/create", new { operatorId = op, lang = "", title = "Fire" })).StatusCode);
        // The list is filtered by both operator and language.
        var list = await (await admin.GetAsync($"{Content}/list?operatorId={op}&lang=en")).Data();
        Assert.Equal(id, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"{Content}/{id}", new { id, content = "Use the stairs." })).StatusCode);
        var content = await (await admin.GetAsync($"{Content}/{id}")).Data();
        Assert.Equal(("Fire", "Use the stairs."), (content.GetProperty("title").GetString(), content.GetProperty("content").GetString()));

        // Each toggle flips the flag and returns the new state: first false, then true. This also
        // shows that new content starts out active.
        Assert.False((await (await admin.PostAsync($"{Content}/{id}/toggle-active", null)).Data()).GetProperty("isActive").GetBoolean());
        Assert.True((await (await admin.PostAsync($"{Content}/{id}/toggle-active", null)).Data()).GetProperty("isActive").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Content}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Content}/{id}")).StatusCode);
    }
}
