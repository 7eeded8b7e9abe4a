/*
 * End-to-end tests for operator occurrences and their two lookup lists, report types and
 * categories, run over HTTP against the shared ApiFixture. Each test logs in, creates a fresh
 * operator through OperatorsTests.CreateAsync and makes everything else under it. Results are
 * checked through later GET calls, the fixture's mailbox and direct SQL on the mapping tables. The
 * first test follows one occurrence from a multipart create with files through update, file and
 * mapping replacement, submit, archive and delete. The other two cover per-operator name rules,
 * sort order, active filtering, the category tree, and isolation from another operator's user.
 */
using System.Net;
using System.Net.Http.Json;

namespace Pelrilia.Tests;

/// <summary>
/// Joining the "api" collection makes xUnit run this class one after another with the other classes
/// in that collection rather than in parallel.
/// </summary>
[Collection("api")]
public class OccurrencesTests(ApiFixture app)
{
    /// <summary>
    /// Create endpoints sit at "{prefix}/create" and single items at "{prefix}/{id}".
    /// </summary>
    private const string Occurrences = "/api/v1/operators/Occurrence";
    private const string ReportTypes = "/api/v1/operators/OccurrenceReportTypes";
    private const string Categories = "/api/v1/operators/OccurrenceCategories";

    [Fact]
    public async Task Occurrences_are_reported_with_files_and_mail_then_updated_submitted_archived_and_deleted()
    {
        var client = await app.LoginAsync();
        // The first eight hex digits of a new GUID make the e-mail addresses and the report title
        // unique to this run, so the mailbox wait below can only match this run's messages.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var operatorEmail = $"safety{tag}@operator.example";
        var reporterEmail = $"pilot{tag}@operator.example";
        // The operator gets an e-mail address so that the creation mail sent to it can be awaited
        // next to the reporter's.
        var (operatorId, _) = await OperatorsTests.CreateAsync(client, email: operatorEmail);
        var typeId = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Hazard" }).CreatedAsync();
        var categoryId = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Birds" }).CreatedAsync();

        // Repeating the "files" key sends two uploads in one multipart request; one PNG and one
        // MP4 let the isImage flag split them below.
        var form = Form(("operatorId", operatorId), ("reportTitle", "Bird strike " + tag), ("email", reporterEmail), ("firstName", "Ann"), ("categoryIds", categoryId),
            ("reportTypeIds", typeId), ("files", new Upload("photo.png", "png-bytes", "image/png")), ("files", new Upload("clip.mp4", "mp4-bytes", "video/mp4")));
        var id = await client.PostAsync($"{Occurrences}/create", form).CreatedAsync();

        var occurrence = await client.GetDataAsync($"{Occurrences}/{id}");
        var number = occurrence.GetProperty("reportNumber").GetString()!;
        // A generated number has the form OR-{UTC year}-{five digits}, and the counter is expected
        // to start at 00001 for this freshly created operator.
        Assert.Equal($"OR-{DateTime.UtcNow.Year}-00001", number);
        Assert.Equal("Draft", occurrence.GetProperty("status").GetString());
        var files = occurrence.GetProperty("files").EnumerateArray().ToList();
        var photo = Assert.Single(files, f => f.GetProperty("isImage").GetBoolean());
        // Each stored file is served back at its fileUrl with the exact bytes that were uploaded.
        Assert.Equal("png-bytes", await client.GetStringAsync(photo.GetProperty("fileUrl").GetString()));
        Assert.Equal("mp4-bytes", await client.GetStringAsync(Assert.Single(files, f => !f.GetProperty("isImage").GetBoolean()).GetProperty("fileUrl").GetString()));
        // Both the operator address and the reporter address must receive a message matched by
        // recipient and report title, and its HTML must carry the number and the names of the
        // linked type and category.
        foreach (var to in new[] { operatorEmail, reporterEmail })
        {
            var mail = await app.Mail.WaitForAsync(to, "Bird strike " + tag);
            Assert.Contains(number, mail.HtmlBody);
            Assert.Contains("Hazard", mail.HtmlBody);
            Assert.Contains("Birds", mail.HtmlBody);
        }

        // A reportNumber given in the form is stored as sent, PO-7, instead of a generated one.
        var second = await client.PostAsync($"{Occurrences}/create", Form(("operatorId", operatorId), ("reportNumber", "PO-7"))).CreatedAsync();
        Assert.Equal("PO-7", (await client.GetDataAsync($"{Occurrences}/{second}")).GetProperty("reportNumber").GetString());
        // A create without operatorId is refused with 400.
        var refused = await client.PostAsync($"{Occurrences}/create", Form(("reportTitle", "No operator")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // This update sends no deleteExistingFiles flag, so the new file is added to the two
        // already stored.
        var update = Form(("id", id), ("operatorId", operatorId), ("location", "Runway 27"), ("files", new Upload("more.png", "more", "image/png")));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"{Occurrences}/{id}", update)).StatusCode);
        // A user of a different operator gets 401 on the update and an empty list, not an error,
        // when asking for this operator's occurrences.
        var stranger = await app.OperatorUserAsync(client, (await OperatorsTests.CreateAsync(client)).Id);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PutAsync($"{Occurrences}/{id}", Form(("id", id), ("operatorId", operatorId), ("location", "Elsewhere")))).StatusCode);
        Assert.Empty((await stranger.GetDataAsync($"{Occurrences}/list?operatorId={operatorId}")).GetProperty("data").EnumerateArray());
        // 2 original files + 1 added = 3, which also shows the refused stranger update stored
        // nothing.
        Assert.Equal(3, (await client.GetDataAsync($"{Occurrences}/{id}")).GetProperty("files").GetArrayLength());
        // With deleteExistingFiles set to "true", all three earlier files go and only b1.pdf
        // remains; the old photo URL then returns 404, so the stored content is removed as well.
        var replaceFiles = Form(("id", id), ("operatorId", operatorId), ("deleteExistingFiles", "true"), ("files", new Upload("b1.pdf", "pdf", "application/pdf")));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"{Occurrences}/{id}", replaceFiles)).StatusCode);
        var kept = Assert.Single((await client.GetDataAsync($"{Occurrences}/{id}")).GetProperty("files").EnumerateArray());
        Assert.Equal("b1.pdf", kept.GetProperty("fileName").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(photo.GetProperty("fileUrl").GetString())).StatusCode);
        // Reads the live rows (DeletedOn IS NULL) of both mapping tables for this occurrence as
        // one comma-joined string and returns the parsed ids sorted. It needs at least one live
        // mapping: with none, string_agg yields NULL and Split throws.
        async Task<IEnumerable<Guid>> MappingsAsync() => ((string)(await app.ScalarAsync("SELECT string_agg(m::text, ',') FROM (SELECT category_id AS m FROM \"Pelrilia\".\"OccurrenceCategoryMapping\" WHERE occurrence_id = @o AND \"DeletedOn\" IS NULL"
            + " UNION ALL SELECT report_type_id FROM \"Pelrilia\".\"OccurrenceReportTypeMapping\" WHERE occurrence_id = @o AND \"DeletedOn\" IS NULL) x", ("o", id)))!).Split(',').Select(Guid.Parse).Order();
        // The updates so far sent no categoryIds or reportTypeIds, and the original two mappings
        // are still the live ones.
        Assert.Equal(new[] { categoryId, typeId }.Order(), await MappingsAsync());
        var otherType = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Incident" }).CreatedAsync();
        var otherCategory = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Drones" }).CreatedAsync();
        // Sending new ids replaces the set: afterwards only otherCategory and otherType are live,
        // and the first pair is no longer returned.
        var replace = Form(("id", id), ("operatorId", operatorId), ("categoryIds", otherCategory), ("reportTypeIds", otherType));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"{Occurrences}/{id}", replace)).StatusCode);
        Assert.Equal(new[] { otherCategory, otherType }.Order(), await MappingsAsync());
        // Submit moves the status from Draft to Submitted; location still reads "Runway 27"
        // although the two later updates omitted it, so omitted fields keep their values.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/submit", null)).StatusCode);
        occurrence = await client.GetDataAsync($"{Occurrences}/{id}");
        Assert.Equal("Runway 27", occurrence.GetProperty("location").GetString());
        Assert.Equal("Submitted", occurrence.GetProperty("status").GetString());

        // Returns the ids of this operator's occurrences in response order, filtered by the
        // archive flag.
        async Task<List<Guid>> ListAsync(bool archived) =>
            (await client.GetDataAsync($"{Occurrences}/list?operatorId={operatorId}&isArchived={archived}")).GetProperty("data")
                .EnumerateArray().Select(o => o.GetProperty("id").GetGuid()).ToList();
        // The order is asserted exactly: second, created after id, is listed first.
        Assert.Equal([second, id], await ListAsync(false));
        // Archiving moves id into the archived list, and unarchiving leaves that list empty again.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/archive", null)).StatusCode);
        Assert.Equal([id], await ListAsync(true));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/unarchive", null)).StatusCode);
        Assert.Empty(await ListAsync(true));

        // After delete, both the read and the submit routes answer 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Occurrences}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Occurrences}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"{Occurrences}/{id}/submit", null)).StatusCode);
    }

    [Fact]
    public async Task Report_types_are_created_once_per_name_listed_updated_toggled_and_deleted()
    {
        var client = await app.LoginAsync();
        var (operatorId, _) = await OperatorsTests.CreateAsync(client);
        // Report types are created for an operator with a name and an optional description.
        var id = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Incident", description = "Any incident" }).CreatedAsync();
        var second = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Accident" }).CreatedAsync();
        // "INCIDENT" clashes with "Incident" for the same operator, so name uniqueness ignores
        // case; the same name under another operator is accepted on the next line.
        var duplicate = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "INCIDENT" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId = (await OperatorsTests.CreateAsync(client)).Id, name = "Incident" }).CreatedAsync();

        var list = await client.GetDataAsync($"{ReportTypes}/list?operatorId={operatorId}&pageNumber=1&pageSize=10");
        // Listing returns the types in creation order, and the second one created gets sortOrder
        // 2.
        Assert.Equal([id, second], list.GetProperty("data").EnumerateArray().Select(t => t.GetProperty("id").GetGuid()));
        Assert.Equal(2, (await client.GetDataAsync($"{ReportTypes}/{second}")).GetProperty("sortOrder").GetInt32());

        var update = await client.PutAsJsonAsync($"{ReportTypes}/{id}", new { id, operatorId, name = "Incidents", isActive = true });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Incidents", (await client.GetDataAsync($"{ReportTypes}/{id}")).GetProperty("name").GetString());

        // Toggling deactivates second, which was active: the active list keeps id but drops
        // second, and the operator dropdown holds only the renamed "Incidents".
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{ReportTypes}/{second}/toggle-status", null)).StatusCode);
        var active = await client.GetDataAsync($"{ReportTypes}/active");
        Assert.Contains(active.EnumerateArray(), t => t.GetProperty("id").GetGuid() == id);
        Assert.DoesNotContain(active.EnumerateArray(), t => t.GetProperty("id").GetGuid() == second);
        var dropdown = await client.GetDataAsync($"{ReportTypes}/dropdown?operatorId={operatorId}");
        Assert.Equal("Incidents", Assert.Single(dropdown.EnumerateArray()).GetProperty("name").GetString());
        // Another operator's user sees an empty list and an empty dropdown for this operator
        // rather than an error.
        var stranger = await app.OperatorUserAsync(client, (await OperatorsTests.CreateAsync(client)).Id);
        Assert.Empty((await stranger.GetDataAsync($"{ReportTypes}/list?operatorId={operatorId}")).GetProperty("data").EnumerateArray());
        Assert.Empty((await stranger.GetDataAsync($"{ReportTypes}/dropdown?operatorId={operatorId}")).EnumerateArray());
        // A user made without any operator gets an empty active list.
        var noOperator = Unique("n");
        await app.CreateUserAsync(client, noOperator);
        Assert.Empty((await (await app.LoginAsync($"{noOperator}@tenant.example", "Secret123")).GetDataAsync($"{ReportTypes}/active")).EnumerateArray());

        // After delete the type reads as 404.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{ReportTypes}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{ReportTypes}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Categories_form_a_tree_and_a_parent_is_kept_while_it_has_children()
    {
        var client = await app.LoginAsync();
        var (operatorId, _) = await OperatorsTests.CreateAsync(client);
        var root = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Weather" }).CreatedAsync();
        var child = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Ice", parentId = root }).CreatedAsync();
        // A parent id that matches no category, sent with a markup name, is refused with 400.
        var bad = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "<b>", parentId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var got = await client.GetDataAsync($"{Categories}/{child}");
        Assert.Equal("Weather", got.GetProperty("parentName").GetString());
        // The child gets sortOrder 2 after its parent's 1, so the numbering runs across the
        // operator's categories and does not restart under each parent.
        Assert.Equal(2, got.GetProperty("sortOrder").GetInt32());
        // Filtering the list by parentId returns only the child; the tree has one root node
        // holding it, the root endpoint returns only the parent, and the flat dropdown lists both.
        var list = await client.GetDataAsync($"{Categories}/list?operatorId={operatorId}&parentId={root}");
        Assert.Equal(child, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());
        var tree = Assert.Single((await client.GetDataAsync($"{Categories}/tree?operatorId={operatorId}")).EnumerateArray());
        Assert.Equal(child, Assert.Single(tree.GetProperty("children").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(root, Assert.Single((await client.GetDataAsync($"{Categories}/root?operatorId={operatorId}")).EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(2, (await client.GetDataAsync($"{Categories}/dropdown?operatorId={operatorId}")).GetArrayLength());
        var stranger = await app.OperatorUserAsync(client, (await OperatorsTests.CreateAsync(client)).Id);
        Assert.Empty((await stranger.GetDataAsync($"{Categories}/dropdown?operatorId={operatorId}")).EnumerateArray());

        // The update sends no operatorId and sets isActive to false, after which the dropdown
        // lists only "Weather".
        var update = await client.PutAsJsonAsync($"{Categories}/{child}", new { id = child, name = "Icing", isActive = false });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var dropdown = await client.GetDataAsync($"{Categories}/dropdown?operatorId={operatorId}");
        Assert.Equal("Weather", Assert.Single(dropdown.EnumerateArray()).GetProperty("name").GetString());

        // A parent cannot be deleted while it has a child, even an inactive one (409); once the
        // child is deleted, the parent can be deleted too.
        Assert.Equal(HttpStatusCode.Conflict, (await client.DeleteAsync($"{Categories}/{root}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Categories}/{child}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Categories}/{root}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Categories}/{root}")).StatusCode);
    }
}
