// Stands in for Firebase Cloud Messaging HTTP v1 (https://fcm.googleapis.com/v1/projects/{p}/messages:send,
// called by FirebaseAdmin from FcmPushNotificationService) at /fcm/v1/projects/{p}/messages:send.
// Bearer tokens come from /google/token (the service account JSON's token_uri). Every message is
// recorded in memory and in DIR/fcm/sent.jsonl; GET /fcm/sent lists them for tests.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace StandIn;

public static class FcmStandIn
{
    public static void Map(WebApplication app, StandInSettings s, Tokens tokens)
    {
        var sent = new List<string>();
        var count = new StrongBox<long>();
        // Body {"message":{...},"validate_only":bool?}. A message needs exactly one of token, topic
        // and condition. A token listed in DIR/fcm/unregistered.txt gets FCM's 404 UNREGISTERED.
        app.MapPost("/fcm/v1/projects/{projectId}/messages:send", async (string projectId, HttpRequest req) =>
        {
            if (tokens.Check(req, "google") == null)
                return Error(401, "Request is missing required authentication credential. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "UNAUTHENTICATED", null);
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(req.Body); }
            catch (System.Text.Json.JsonException) { body = null; }
            // Only the target count is checked here, while FCM also rejects other malformed
            // message fields with INVALID_ARGUMENT.
            if (body?["message"] is not JsonObject message
                || new[] { "token", "topic", "condition" }.Count(k => message[k] != null) != 1)
                return Error(400, "Request contains an invalid argument.", "INVALID_ARGUMENT", "INVALID_ARGUMENT");
            if (body["validate_only"] is JsonValue dry && dry.TryGetValue<bool>(out var validateOnly) && validateOnly)
                return Util.Json(new JsonObject { ["name"] = $"projects/{projectId}/messages/fake_message_id" });

            var token = (string?)message["token"];
            // Any token not listed in the file is accepted here, whereas FCM refuses tokens that
            // no app instance registered.
            var refused = token != null && Util.Lines(s, "fcm/unregistered.txt").Contains(token);
            var name = refused ? null : $"projects/{projectId}/messages/{Interlocked.Increment(ref count.Value)}";
            var record = new JsonObject
            {
                ["name"] = name, ["projectId"] = projectId, ["error"] = refused ? "UNREGISTERED" : null,
                ["receivedAt"] = Util.Iso(DateTime.UtcNow), ["message"] = message.DeepClone(),
            }.ToJsonString();
            lock (sent)
            {
                sent.Add(record);
                Directory.CreateDirectory(Path.Combine(s.DataDir, "fcm"));
                File.AppendAllText(Path.Combine(s.DataDir, "fcm", "sent.jsonl"), record + "\n");
            }
            return refused
                ? Error(404, "Requested entity was not found.", "NOT_FOUND", "UNREGISTERED")
                : Util.Json(new JsonObject { ["name"] = name });
        });

        app.MapGet("/fcm/sent", () =>
        {
            lock (sent) return Results.Content("[" + string.Join(",", sent) + "]", "application/json");
        });
    }

    private static IResult Error(int code, string message, string status, string? fcmErrorCode)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status };
        if (fcmErrorCode != null)
            error["details"] = new JsonArray(new JsonObject
            {
                ["@type"] = "type.googleapis.com/google.firebase.fcm.v1.FcmError", ["errorCode"] = fcmErrorCode,
            });
        return Util.Json(new JsonObject { ["error"] = error }, code);
    }
}
