/*
 * End-to-end tests drive the push-notification API over HTTP as the admin from the shared
 * ApiFixture, then check the effects in the database through ScalarAsync and in the messages
 * recorded by the server at app.StandInUrl. Each test builds its own operator and FCM integration,
 * with names and tokens from Unique, and narrows shared records down by those values. SentAsync
 * filters the recorded FCM sends by push token, which is how a test shows that one device got
 * exactly one message. ServiceAccount supplies the credential JSON that an integration needs, with
 * its token_uri on the same server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelrilia.Tests;

[Collection("api")]
public class PushNotificationsTests(ApiFixture app)
{
    private const string Push = "/api/v1/notifications/PushNotification";

    /// <summary>
    /// Walks one integration through its life in order: create, refuse a duplicate, list and
    /// update, test while disabled, enable and test, test an unregistered token, disable. Each step
    /// relies on the state the previous one left behind.
    /// </summary>
    [Fact]
    public async Task Integrations_are_created_encrypted_listed_updated_tested_through_FCM_and_toggled()
    {
        var admin = await app.LoginAsync();
        var operatorId = (await OperatorsTests.CreateAsync(admin)).Id;
        string project = Unique("proj");
        string json = ServiceAccount(project);
        // The new integration's id is read from the response's data through Data().
        var id = (await (await admin.PostAsJsonAsync($"{Push}/create", new { provider = "FCM", operatorId, fcmProjectId = project, fcmServiceAccountJson = json })).Data()).GetGuid();
        // Reads the raw column to show that the service-account JSON is not stored as sent: the
        // private_key field name must not appear anywhere in it.
        var stored = (string)(await app.ScalarAsync("""SELECT fcm_service_account_json FROM "Pelrilia"."PushNotificationIntegration" WHERE "Id" = @id""", ("id", id)))!;
        Assert.DoesNotContain("private_key", stored);
        // Sending the identical create request a second time must be refused with 409 rather than
        // adding a second integration.
        var again = await admin.PostAsJsonAsync($"{Push}/create", new { provider = "FCM", operatorId, fcmProjectId = project, fcmServiceAccountJson = json });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        // pageSize=500 leaves room for integrations left by other tests, so the new id should
        // still be on the first page.
        var list = await (await admin.GetAsync($"{Push}/list?pageNumber=1&pageSize=500&provider=FCM")).Data();
        Assert.Contains(list.GetProperty("data").EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);
        // The update body carries only id and fcmSenderId; the read that follows checks that
        // fcmProjectId kept its created value, so omitted fields are not cleared.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"{Push}/{id}", new { id, fcmSenderId = "4711" })).StatusCode);
        var one = await (await admin.GetAsync($"{Push}/{id}")).Data();
        Assert.Equal(("4711", project), (one.GetProperty("fcmSenderId").GetString(), one.GetProperty("fcmProjectId").GetString()));

        string token = Unique("tok");
        // The outcome of a test send is read from the error or success field of the data.
        var tested = await (await admin.PostAsJsonAsync($"{Push}/{id}/test", new { testPushToken = token })).Data();
        Assert.Equal("Integration is not enabled", tested.GetProperty("error").GetString()); // new ones start disabled
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Push}/{id}/toggle-status", new { id, isEnabled = true })).StatusCode);
        tested = await (await admin.PostAsJsonAsync($"{Push}/{id}/test", new { testPushToken = token })).Data();
        Assert.True(tested.GetProperty("success").GetBoolean(), tested.ToString());
        // Exactly one recorded message for this token, which also shows that the attempt made
        // while disabled sent nothing.
        var sent = Assert.Single(await SentAsync(token));
        Assert.Equal("Test Notification", sent.GetProperty("message").GetProperty("notification").GetProperty("title").GetString());

        string gone = Unique("gone");
        // Listing the token in fcm/unregistered.txt under app.StandInData is what makes the next
        // send fail with the no-longer-valid error; the newline keeps one token per line.
        await File.AppendAllTextAsync(Path.Combine(app.StandInData, "fcm", "unregistered.txt"), gone + "\n");
        tested = await (await admin.PostAsJsonAsync($"{Push}/{id}/test", new { testPushToken = gone })).Data();
        Assert.Equal("Device token is no longer valid", tested.GetProperty("error").GetString());
        // The failed test is stored on the integration, with lastTestResult and lastError both
        // holding the same message.
        var recorded = await (await admin.GetAsync($"{Push}/{id}")).Data();
        Assert.Equal(("Device token is no longer valid", "Device token is no longer valid"), (recorded.GetProperty("lastTestResult").GetString(), recorded.GetProperty("lastError").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Push}/{id}/toggle-status", new { id, isEnabled = false })).StatusCode);
        Assert.False((await (await admin.GetAsync($"{Push}/{id}")).Data()).GetProperty("isEnabled").GetBoolean());
    }

    /// <summary>
    /// Two users of one operator each get one device and token; a send to the operator must reach
    /// both devices once and be listed with its recipients, and a link created later must push once
    /// more with module Link.
    /// </summary>
    [Fact]
    public async Task A_message_to_an_operator_is_stored_listed_and_reaches_each_device_of_its_users_once_as_does_a_new_link()
    {
        var admin = await app.LoginAsync();
        var operatorId = (await OperatorsTests.CreateAsync(admin)).Id;
        var id = (await (await admin.PostAsJsonAsync($"{Push}/create", new { provider = "FCM", operatorId, fcmProjectId = Unique("proj"), fcmServiceAccountJson = ServiceAccount("p") })).Data()).GetGuid();
        await admin.PostAsJsonAsync($"{Push}/{id}/toggle-status", new { id, isEnabled = true });
        string[] tokens = [Unique("tok"), Unique("tok")];
        // Tokens double as device ids; Zip pairs the first token with Android and the second with
        // iOS.
        foreach (var (token, platform) in tokens.Zip(new[] { "Android", "iOS" }))
        {
            await app.OperatorUserAsync(admin, operatorId, deviceId: token, platform: platform, pushToken: token);
        }

        string title = Unique("Storm");
        // An empty title is refused with 400; since each token later expects a single message,
        // this request must send nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"{Push}/send", new { operatorId, title = "" })).StatusCode);
        var result = await (await admin.PostAsJsonAsync($"{Push}/send", new { operatorId, title, body = "Stay inside", messageType = "Alert", module = "General" })).Data();
        // Two users, two devices and two successes, one device for each user made above.
        Assert.Equal((2, 2, 2), (result.GetProperty("totalUsers").GetInt32(), result.GetProperty("totalDevices").GetInt32(), result.GetProperty("successCount").GetInt32()));
        foreach (var token in tokens)
        {
            var message = Assert.Single(await SentAsync(token)).GetProperty("message");
            Assert.Equal(title, message.GetProperty("notification").GetProperty("title").GetString());
            Assert.Equal("General", message.GetProperty("data").GetProperty("module").GetString());
        }

        var listed = await (await admin.GetAsync($"{Push}/notifications?pageNumber=1&pageSize=10&operatorId={operatorId}")).Data();
        var notification = Assert.Single(listed.GetProperty("data").EnumerateArray());
        Assert.Equal(title, notification.GetProperty("title").GetString());
        Assert.NotNull(notification.GetProperty("sentAt").GetString());
        // Order() sorts the platforms so the check does not depend on recipient order; "Android"
        // sorts before "iOS".
        Assert.Equal(["Android", "iOS"], notification.GetProperty("recipients").EnumerateArray().Select(r => r.GetProperty("platform").GetString()).Order());

        // The link is posted as a form; afterwards each token must have exactly one message with
        // module Link, alongside the General one from the send.
        await admin.PostAsync("/api/v1/directory/Links/create", Form(("operatorId", operatorId), ("title", title), ("url", "https://wx.example/"))).CreatedAsync();
        foreach (var token in tokens)
        {
            Assert.Single(await SentAsync(token), m => m.GetProperty("message").GetProperty("data").GetProperty("module").GetString() == "Link");
        }
    }

    /// <summary>
    /// Registering a token updates the user's device found by deviceId: its platform goes from
    /// Android to iOS, and an unknown device id gives 404 instead of a new row.
    /// </summary>
    [Fact]
    public async Task A_push_token_is_registered_for_a_device_of_the_user_and_an_unknown_device_is_refused()
    {
        var admin = await app.LoginAsync();
        string device = Unique("dev");
        var user = await app.OperatorUserAsync(admin, (await OperatorsTests.CreateAsync(admin)).Id, deviceId: device, platform: "Android");
        string token = Unique("tok");
        var registered = await user.PostAsJsonAsync("/api/v1/notifications/PushToken/register", new { deviceId = device, pushToken = token, platform = "iOS" });
        Assert.Equal(HttpStatusCode.OK, registered.StatusCode);
        // Looks the row up by push token, showing that the token and the new platform were stored
        // together.
        Assert.Equal("iOS", await app.ScalarAsync("""SELECT platform FROM "Pelrilia"."UserMobileDeviceInfo" WHERE push_token = @t""", ("t", token)));
        var unknown = await user.PostAsJsonAsync("/api/v1/notifications/PushToken/register", new { deviceId = "other", pushToken = token });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task A_support_email_is_delivered_to_support_and_an_empty_subject_is_refused()
    {
        var admin = await app.LoginAsync();
        string subject = Unique("Help");
        var empty = await admin.PostAsJsonAsync("/api/v1/notifications/Email/send", new { type = 1, subject = "", body = "b", senderEmail = "crew@tenant.example" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        var sent = await admin.PostAsJsonAsync("/api/v1/notifications/Email/send", new { type = 1, subject, body = "App <crashes>", senderEmail = "crew@tenant.example" });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var mail = await app.Mail.WaitForAsync("tech@support.example", subject);
        Assert.Equal($"[Technical Issue] {subject}", mail.Subject);
        Assert.Equal("crew@tenant.example", mail.ReplyTo.Mailboxes.Single().Address);
        // The body is HTML-encoded, so the angle brackets arrive as entities and not as markup.
        Assert.Contains("App &lt;crashes&gt;", mail.HtmlBody);
    }

    /// <summary>
    /// Fetches every message recorded at app.StandInUrl and keeps those addressed to the token; the
    /// record spans all tests, so the token is what isolates this test's messages.
    /// </summary>
    private async Task<JsonElement[]> SentAsync(string token) =>
        (await new HttpClient().GetFromJsonAsync<JsonElement[]>($"{app.StandInUrl}/fcm/sent"))!
            .Where(m => m.GetProperty("message").GetProperty("token").GetString() == token).ToArray();

    /// <summary>
    /// Builds service-account JSON around a newly generated 2048-bit RSA key exported as PKCS#8
    /// PEM; the private_key entry is the field that the stored-column check looks for, and
    /// token_uri points at app.StandInUrl.
    /// </summary>
    private string ServiceAccount(string project)
    {
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = project, ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = $"fcm@{project}.iam.example",
            ["client_id"] = "1", ["token_uri"] = $"{app.StandInUrl}/google/token"
        });
    }
}
