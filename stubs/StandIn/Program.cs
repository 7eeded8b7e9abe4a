// Stand-in server for the outside services the back end calls, so runs and tests need no network:
// Google OAuth token + Drive v3 (Google.cs), Microsoft Entra ID token + Graph/SharePoint
// (Microsoft.cs), ClickHelp (ClickHelp.cs, which also documents its wire API), Jotform (Jotform.cs)
// and Firebase Cloud Messaging HTTP v1 (Fcm.cs), all on one port under path prefixes.
//
// Start:   dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:PORT --data DIR [settings]
// In-test: var app = StandIn.StandInServer.Build(["--urls", "http://127.0.0.1:0", "--data", dir]);
//          await app.StartAsync();  // app.Urls then holds the bound address
// Settings ("--name value" or any ASP.NET Core configuration source):
//   --data DIR               required, created if missing
//   --microsoft-secret X     client_secret the Microsoft token endpoint accepts (default sp-secret)
//   --clickhelp-login X      ClickHelp Basic-auth login (default api-user)
//   --clickhelp-key X        ClickHelp Basic-auth API key (default ch-key)
//   --jotform-key X          Jotform apiKey query value (default jf-key)
//   --page-size N            items per Drive files page and per Graph delta page (default 100)
//   --clickhelp-export-ms N  how long a ClickHelp export runs before a poll sees it done (default 0)
// Base URLs for the back end (P = http://127.0.0.1:PORT): Google token P/google/token (also the FCM
// service account JSON's "token_uri"), Drive P/google/drive/v3/, Microsoft token
// P/microsoft/{tenantId}/oauth2/v2.0/token, Graph P/graph/v1.0/, ClickHelp BaseUrl P/clickhelp,
// Jotform BaseUrl P/jotform, FCM P/fcm/v1/projects/{projectId}/messages:send (GET P/fcm/sent lists
// what was sent).
//
// Data folder (read on every request, so a test may change it while the server runs):
//   google/refused.txt       optional; service-account e-mails (JWT "iss") the token endpoint refuses
//   drive/**                 Google Drive: each file is a Drive file (id "1d" + hash of its relative
//                            path, md5Checksum of its bytes, times from the file system); each folder
//                            is a Drive folder whose id is its relative path ("manuals", "manuals/old");
//                            files directly in drive/ have parent "root".
//   sharepoint/**            the one SharePoint document library (sharepoint/ is the drive root); ids
//                            hash the relative path; sha1Hash of the bytes; parentReference.path
//                            "/drives/{driveId}/root:/sub".
//   clickhelp/{id}.json      one ClickHelp project or publication each (camelCase, all fields optional,
//                            defaults in ClickHelp.cs, extra fields passed through), e.g. {"id":"guide-pub",
//                            "title":"Guide","parentId":"guide","isPublication":true,"createdOn":"2025-01-01T00:00:00Z"}
//   clickhelp/{id}.pdf|.zip  what a Pdf / WebHelp export of {id} produces
//   clickhelp/Storage/**     where exports are written (their outputFileName)
//   jotform/forms.json       a JSON array of forms in Jotform's own field names, e.g.
//     [{"id":"2401","title":"Audit","status":"ENABLED","url":"https://form.example/2401",
//       "created_at":"2025-01-01 10:00:00","updated_at":"2025-01-02 10:00:00","last_submission":"2025-01-03 10:00:00",
//       "questions":{"1":{"qid":"1","type":"control_textbox","text":"Name","name":"name"}},
//       "submissions":[{"id":"5001","created_at":"2025-01-03 10:00:00","status":"ACTIVE","new":"1",
//         "answers":{"1":{"name":"name","type":"control_textbox","text":"Name","answer":"Ann"}}}],
//       "reports":[{"id":"7001","title":"All","type":"csv","created_at":"2025-01-04 10:00:00"}]}]
//     (questions may be an array; count/new/today are computed unless the form gives them)
//   fcm/unregistered.txt     optional; device tokens FCM answers as UNREGISTERED, one per line
//   fcm/sent.jsonl           written: one line per message received, as GET /fcm/sent returns them:
//                            {"name","projectId","error":null|"UNREGISTERED","receivedAt","message":{...}}
namespace StandIn;

internal static class Program
{
    private static void Main(string[] args) => StandInServer.Build(args).Run();
}
