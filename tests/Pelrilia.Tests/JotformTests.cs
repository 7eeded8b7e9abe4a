/*
 * Drives the Jotform forms feature through the API: integrations holding an API key, on-demand and
 * recurring sync, live reads of forms, submissions and reports, and flags that raise
 * notifications. Each test creates its own operator, writes the account's forms as JSON under
 * app.StandInData/jotform with PublishForms, and creates an integration whose baseUrl is
 * app.StandInUrl/jotform. PublishForms overwrites the file, so each call replaces what earlier
 * tests wrote. Assertions are therefore narrowed to the test's operator or to its new form id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrilia.Tests;

[Collection("api")]
public class JotformTests(ApiFixture app)
{
    /// <summary>
    /// Routes for the integrations and for the forms, shared by all the tests below.
    /// </summary>
    private const string Integrations = "/api/v1/forms/JotformIntegrations";
    private const string Forms = "/api/v1/forms/JotForms";

    [Fact]
    public async Task Integration_keeps_its_key_encrypted_and_is_listed_updated_deactivated_and_deleted()
    {
        var admin = await app.LoginAsync();
        // A fresh operator per test keeps the one-active-integration-per-operator rule from
        // colliding with integrations made by other tests.
        var operatorId = (await OperatorsTests.CreateAsync(admin)).Id;
        var id = await IntegrationAsync(admin, operatorId);

        // The raw column is read directly from the database to prove the plain API key is not
        // stored as-is.
        var stored = (string)(await app.ScalarAsync("SELECT encrypted_api_key FROM \"Pelrilia\".\"JotformIntegration\" WHERE \"Id\" = @id", ("id", id)))!;
        Assert.DoesNotContain(ApiFixture.JotformKey, stored);
        var second = await admin.PostAsJsonAsync($"{Integrations}/create", new { operatorId, name = "Second", apiKey = ApiFixture.JotformKey });
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode); // one active integration per operator
        // A key as short as "short" is rejected with 400 before any conflict check would matter.
        var shortKey = await admin.PostAsJsonAsync($"{Integrations}/create", new { operatorId, name = "Third", apiKey = "short" });
        Assert.Equal(HttpStatusCode.BadRequest, shortKey.StatusCode);

        await (await admin.PutAsJsonAsync($"{Integrations}/{id}", new { id, name = "Renamed", isActive = true })).Data();
        // Listing by operator must return just this test's integration, carrying its new name.
        var listed = await (await admin.GetAsync($"{Integrations}/list?operatorId={operatorId}")).Data();
        Assert.Equal("Renamed", Assert.Single(listed.GetProperty("data").EnumerateArray()).GetProperty("name").GetString());

        // Deactivation passes the id both in the route and as integrationId in the body.
        await (await admin.PostAsJsonAsync($"{Integrations}/{id}/active", new { integrationId = id, isActive = false })).Data();
        Assert.False((await (await admin.GetAsync($"{Integrations}/{id}")).Data()).GetProperty("isActive").GetBoolean());
        // With the only integration inactive, reading reports for this operator gives 404; form id
        // 1 is never checked against real data.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Forms}/1/reports?operatorId={operatorId}")).StatusCode);

        // After deletion, reading the integration by id gives 404.
        await (await admin.DeleteAsync($"{Integrations}/{id}")).Data();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Integrations}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Sync_now_fails_with_a_wrong_api_key_and_brings_the_forms_once_the_key_is_replaced()
    {
        var admin = await app.LoginAsync();
        var operatorId = (await OperatorsTests.CreateAsync(admin)).Id;
        string formId = NewId();
        // The expected counts below come from this form: two entries in questions give
        // questionsCount 2, and one submission gives submissionCount 1.
        PublishForms(new { id = formId, title = "Audit", url = Url(formId), questions = new[] { new { qid = "1" }, new { qid = "2" } }, submissions = new[] { new { id = NewId() } } });
        var id = await IntegrationAsync(admin, operatorId);

        // The key is swapped for a wrong one, so the sync must report success false and leave the
        // operator with no forms.
        await (await admin.PutAsJsonAsync($"{Integrations}/{id}/api-key", new { id, apiKey = "not-the-right-key" })).Data();
        var refused = await (await admin.PostAsJsonAsync($"{Integrations}/sync", new { operatorId })).Data();
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Empty(await FormsAsync(admin, $"operatorId={operatorId}"));

        // Putting the real key back lets the same sync bring the single published form, so
        // formsSynced is 1.
        await (await admin.PutAsJsonAsync($"{Integrations}/{id}/api-key", new { id, apiKey = ApiFixture.JotformKey })).Data();
        var synced = await (await admin.PostAsJsonAsync($"{Integrations}/sync", new { operatorId })).Data();
        Assert.Equal(1, synced.GetProperty("formsSynced").GetInt32());
        var form = Assert.Single(await FormsAsync(admin, $"operatorId={operatorId}"));
        Assert.Equal(formId, form.GetProperty("id").GetString());
        Assert.Equal(2, form.GetProperty("questionsCount").GetInt32());
        Assert.Equal(1, form.GetProperty("submissionCount").GetInt32());
    }

    [Fact]
    public async Task Forms_are_refreshed_read_live_and_flagged_with_a_notification_for_the_operator_users()
    {
        var admin = await app.LoginAsync();
        var operatorId = (await OperatorsTests.CreateAsync(admin)).Id;
        // A user of the operator is created so that flagging the form has an operator user to
        // notify.
        await app.CreateUserAsync(admin, Unique("jf"), operatorId);
        (string formId, string submissionId) = (NewId(), NewId());
        // The submission has one answer, q1, whose answer text is "Ann", plus a single report
        // titled "All".
        PublishForms(new
        {
            id = formId,
            title = "Checklist",
            url = Url(formId),
            submissions = new[] { new { id = submissionId, created_at = "2025-01-03 10:00:00", answers = new { q1 = new { name = "name", answer = "Ann" } } } },
            reports = new[] { new { id = NewId(), title = "All", type = "csv" } }
        });
        await IntegrationAsync(admin, operatorId);

        // The order matters: a plain list shows nothing before any sync, while forceRefresh pulls
        // the form in.
        Assert.Empty(await FormsAsync(admin, $"operatorId={operatorId}"));
        Assert.Single(await FormsAsync(admin, $"operatorId={operatorId}&forceRefresh=true"));

        var details = await (await admin.GetAsync($"{Forms}/{formId}?operatorId={operatorId}")).Data();
        // With one submission published, count is expected to be 1.
        Assert.Equal(("Checklist", 1), (details.GetProperty("title").GetString(), details.GetProperty("count").GetInt32()));
        var submissions = await (await admin.GetAsync($"{Forms}/{formId}/submissions?operatorId={operatorId}")).Data();
        Assert.Equal(submissionId, Assert.Single(submissions.GetProperty("submissions").EnumerateArray()).GetProperty("id").GetString());
        var submission = await (await admin.GetAsync($"{Forms}/submissions/{submissionId}?operatorId={operatorId}")).Data();
        // The submission's answers are read as q1 mapped straight to the answer text "Ann", not to
        // the name/answer object that was published.
        Assert.Equal((formId, "Ann"), (submission.GetProperty("formId").GetString(), submission.GetProperty("answers").GetProperty("q1").GetString()));
        var reports = await (await admin.GetAsync($"{Forms}/{formId}/reports?operatorId={operatorId}")).Data();
        Assert.Equal("All", Assert.Single(reports.GetProperty("reports").EnumerateArray()).GetProperty("title").GetString());

        // Marking the form as training must make it match the isTraining filter but not the isForm
        // filter.
        var flagged = await admin.PutAsJsonAsync($"{Forms}/{formId}/flags", new { operatorId, isTraining = true });
        Assert.Equal(HttpStatusCode.OK, flagged.StatusCode);
        Assert.Single(await FormsAsync(admin, $"operatorId={operatorId}&isTraining=true"));
        Assert.Empty(await FormsAsync(admin, $"operatorId={operatorId}&isForm=true"));
        // Exactly one notification with module Training is expected for this operator.
        Assert.Equal(1L, await app.ScalarAsync(
            "SELECT count(*) FROM \"Pelrilia\".\"Notification\" WHERE operator_id = @op AND module = 'Training'", ("op", operatorId)));
    }

    [Fact]
    public async Task Recurring_sync_job_brings_a_form_added_to_the_account()
    {
        var admin = await app.LoginAsync();
        // The integration is created before the form is published, so only a later sync can bring
        // that form in.
        await IntegrationAsync(admin, (await OperatorsTests.CreateAsync(admin)).Id);
        string formId = NewId();
        PublishForms(new { id = formId, title = "Drill", url = Url(formId) });

        // Trigger starts the recurring job at once instead of waiting for its schedule, and the
        // job runs in the background.
        app.Services.GetRequiredService<IRecurringJobManager>().Trigger("sync-jotform-forms");

        // WaitAsync is used because the job finishes asynchronously. The list has no operatorId
        // and a limit of 1000, so the new form is searched for by id among forms of every
        // operator.
        await WaitAsync(async () => (await FormsAsync(admin, "limit=1000")).Any(f => f.GetProperty("id").GetString() == formId));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    private static string Url(string formId) => $"https://form.example/{formId}";

    /// <summary>Makes these forms (in Jotform's field names) the whole Jotform account of the stand-in.</summary>
    private void PublishForms(params object[] forms)
    {
        // The folder is created first because File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(Path.Combine(app.StandInData, "jotform"));
        // The anonymous objects are serialized with their property names unchanged, so names such
        // as created_at reach the JSON as written.
        File.WriteAllText(Path.Combine(app.StandInData, "jotform", "forms.json"), JsonSerializer.Serialize(forms));
    }

    private async Task<Guid> IntegrationAsync(HttpClient admin, Guid operatorId)
    {
        // The baseUrl points the integration at app.StandInUrl/jotform instead of its usual
        // address.
        var created = await admin.PostAsJsonAsync($"{Integrations}/create", new { operatorId, name = "Jotform", apiKey = ApiFixture.JotformKey, baseUrl = $"{app.StandInUrl}/jotform" });
        return (await created.Data()).GetGuid();
    }

    /// <summary>
    /// The list response's forms array is materialized so that callers can use Single, Empty and
    /// Any on it.
    /// </summary>
    private static async Task<JsonElement[]> FormsAsync(HttpClient client, string query) =>
        (await (await client.GetAsync($"{Forms}/list?{query}")).Data()).GetProperty("forms").EnumerateArray().ToArray();
}
