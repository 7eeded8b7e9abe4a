using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class OccurrencesTests(ApiFixture app)
{
    private const string Occurrences = "/api/v1/operators/Occurrence";
    private const string ReportTypes = "/api/v1/operators/OccurrenceReportTypes";
    private const string Categories = "/api/v1/operators/OccurrenceCategories";

    private static MultipartFormDataContent Form(params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
        {
            form.Add(new StringContent(value), name);
        }

        return form;
    }

    private static void AddFile(MultipartFormDataContent form, string name, string type, string content)
    {
        var file = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue(type);
        form.Add(file, "files", name);
    }

    private static async Task<Guid> OperatorAsync(HttpClient client, string? email = null)
    {
        var code = Guid.NewGuid().ToString("N")[..12];
        var form = Form(("name", "Op " + code), ("code", code));
        if (email is not null)
        {
            form.Add(new StringContent(email), "email");
        }

        return (await (await client.PostAsync("/api/v1/operators/create", form)).Data()).GetGuid();
    }

    private static async Task<Guid> CreatedAsync(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Data()).GetGuid();
    }

    private static async Task<JsonElement> GetAsync(HttpClient client, string route) => await (await client.GetAsync(route)).Data();

    [Fact]
    public async Task Occurrences_are_reported_with_files_and_mail_then_updated_submitted_archived_and_deleted()
    {
        var client = await app.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        var operatorEmail = $"safety{tag}@operator.example";
        var reporterEmail = $"pilot{tag}@operator.example";
        var operatorId = await OperatorAsync(client, operatorEmail);
        var typeId = await CreatedAsync(client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Hazard" }));
        var categoryId = await CreatedAsync(client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Birds" }));

        var form = Form(("operatorId", operatorId.ToString()), ("reportTitle", "Bird strike " + tag), ("email", reporterEmail),
            ("firstName", "Ann"), ("categoryIds", categoryId.ToString()), ("reportTypeIds", typeId.ToString()));
        AddFile(form, "photo.png", "image/png", "png-bytes");
        AddFile(form, "clip.mp4", "video/mp4", "mp4-bytes");
        var id = await CreatedAsync(client.PostAsync($"{Occurrences}/create", form));

        var occurrence = await GetAsync(client, $"{Occurrences}/{id}");
        var number = occurrence.GetProperty("reportNumber").GetString()!;
        Assert.Equal($"OR-{DateTime.UtcNow.Year}-00001", number);
        Assert.Equal("Draft", occurrence.GetProperty("status").GetString());
        var files = occurrence.GetProperty("files").EnumerateArray().ToList();
        var photo = Assert.Single(files, f => f.GetProperty("isImage").GetBoolean());
        Assert.Equal("png-bytes", await client.GetStringAsync(photo.GetProperty("fileUrl").GetString()));
        Assert.Equal("mp4-bytes", await client.GetStringAsync(Assert.Single(files, f => !f.GetProperty("isImage").GetBoolean()).GetProperty("fileUrl").GetString()));
        foreach (var to in new[] { operatorEmail, reporterEmail })
        {
            var mail = await app.Mail.WaitForAsync(to, "Bird strike " + tag);
            Assert.Contains(number, mail.HtmlBody);
            Assert.Contains("Hazard", mail.HtmlBody);
            Assert.Contains("Birds", mail.HtmlBody);
        }

        var given = Form(("operatorId", operatorId.ToString()), ("reportNumber", "PO-7"));
        var second = await CreatedAsync(client.PostAsync($"{Occurrences}/create", given));
        Assert.Equal("PO-7", (await GetAsync(client, $"{Occurrences}/{second}")).GetProperty("reportNumber").GetString());
        var refused = await client.PostAsync($"{Occurrences}/create", Form(("reportTitle", "No operator")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        var update = Form(("id", id.ToString()), ("operatorId", operatorId.ToString()), ("location", "Runway 27"));
        AddFile(update, "more.png", "image/png", "more");
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"{Occurrences}/{id}", update)).StatusCode);
        Assert.Equal(3, (await GetAsync(client, $"{Occurrences}/{id}")).GetProperty("files").GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/submit", null)).StatusCode);
        occurrence = await GetAsync(client, $"{Occurrences}/{id}");
        Assert.Equal("Runway 27", occurrence.GetProperty("location").GetString());
        Assert.Equal("Submitted", occurrence.GetProperty("status").GetString());

        async Task<List<Guid>> ListAsync(bool archived) =>
            (await GetAsync(client, $"{Occurrences}/list?operatorId={operatorId}&isArchived={archived}")).GetProperty("data")
                .EnumerateArray().Select(o => o.GetProperty("id").GetGuid()).ToList();
        Assert.Equal([second, id], await ListAsync(false));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/archive", null)).StatusCode);
        Assert.Equal([id], await ListAsync(true));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{Occurrences}/{id}/unarchive", null)).StatusCode);
        Assert.Empty(await ListAsync(true));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Occurrences}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Occurrences}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"{Occurrences}/{id}/submit", null)).StatusCode);
    }

    [Fact]
    public async Task Report_types_are_created_once_per_name_listed_updated_toggled_and_deleted()
    {
        var client = await app.LoginAsync();
        var operatorId = await OperatorAsync(client);
        var id = await CreatedAsync(client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Incident", description = "Any incident" }));
        var second = await CreatedAsync(client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "Accident" }));
        var duplicate = await client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId, name = "INCIDENT" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        await CreatedAsync(client.PostAsJsonAsync($"{ReportTypes}/create", new { operatorId = await OperatorAsync(client), name = "Incident" }));

        var list = await GetAsync(client, $"{ReportTypes}/list?operatorId={operatorId}&pageNumber=1&pageSize=10");
        Assert.Equal([id, second], list.GetProperty("data").EnumerateArray().Select(t => t.GetProperty("id").GetGuid()));
        Assert.Equal(2, (await GetAsync(client, $"{ReportTypes}/{second}")).GetProperty("sortOrder").GetInt32());

        var update = await client.PutAsJsonAsync($"{ReportTypes}/{id}", new { id, operatorId, name = "Incidents", isActive = true });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Incidents", (await GetAsync(client, $"{ReportTypes}/{id}")).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"{ReportTypes}/{second}/toggle-status", null)).StatusCode);
        var active = await GetAsync(client, $"{ReportTypes}/active");
        Assert.Contains(active.EnumerateArray(), t => t.GetProperty("id").GetGuid() == id);
        Assert.DoesNotContain(active.EnumerateArray(), t => t.GetProperty("id").GetGuid() == second);
        var dropdown = await GetAsync(client, $"{ReportTypes}/dropdown?operatorId={operatorId}");
        Assert.Equal("Incidents", Assert.Single(dropdown.EnumerateArray()).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{ReportTypes}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{ReportTypes}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Categories_form_a_tree_and_a_parent_is_kept_while_it_has_children()
    {
        var client = await app.LoginAsync();
        var operatorId = await OperatorAsync(client);
        var root = await CreatedAsync(client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Weather" }));
        var child = await CreatedAsync(client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "Ice", parentId = root }));
        var bad = await client.PostAsJsonAsync($"{Categories}/create", new { operatorId, name = "<b>", parentId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var got = await GetAsync(client, $"{Categories}/{child}");
        Assert.Equal("Weather", got.GetProperty("parentName").GetString());
        Assert.Equal(2, got.GetProperty("sortOrder").GetInt32());
        var list = await GetAsync(client, $"{Categories}/list?operatorId={operatorId}&parentId={root}");
        Assert.Equal(child, Assert.Single(list.GetProperty("data").EnumerateArray()).GetProperty("id").GetGuid());
        var tree = Assert.Single((await GetAsync(client, $"{Categories}/tree?operatorId={operatorId}")).EnumerateArray());
        Assert.Equal(child, Assert.Single(tree.GetProperty("children").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(root, Assert.Single((await GetAsync(client, $"{Categories}/root?operatorId={operatorId}")).EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(2, (await GetAsync(client, $"{Categories}/dropdown?operatorId={operatorId}")).GetArrayLength());

        var update = await client.PutAsJsonAsync($"{Categories}/{child}", new { id = child, name = "Icing", isActive = false });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var dropdown = await GetAsync(client, $"{Categories}/dropdown?operatorId={operatorId}");
        Assert.Equal("Weather", Assert.Single(dropdown.EnumerateArray()).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.Conflict, (await client.DeleteAsync($"{Categories}/{root}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Categories}/{child}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"{Categories}/{root}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Categories}/{root}")).StatusCode);
    }
}
