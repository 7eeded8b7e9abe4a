global using static Pelrilia.Tests.HttpExtensions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Pelrilia.Tests;

/// <summary>
/// The real host, as Program.cs builds it, on a fresh PostgreSQL database of its own
/// (DatabaseSettings__ConnectionString, as a user would set it).
/// </summary>
public sealed class ApiFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public ApiFixture()
    {
        var settings = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("PELRILIA_TEST_DB")
            ?? "Host=127.0.0.1;Port=5432;Username=pelrilia;Password=pelrilia")
        {
            Database = Environment.GetEnvironmentVariable("PELRILIA_TEST_DATABASE") ?? "pelrilia_test"
        };
        ConnectionString = settings.ConnectionString;
        Environment.SetEnvironmentVariable("DatabaseSettings__ConnectionString", ConnectionString);
        Environment.SetEnvironmentVariable("FileStorageSettings__Path", Path.Combine(Path.GetTempPath(), "pelrilia-files-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("MailSettings__Port", Mail.Port.ToString());
    }

    /// <summary>The SMTP server the host sends its mail to.</summary>
    public MailSink Mail { get; } = new();

    public string ConnectionString { get; }

    public IConfiguration Configuration => Services.GetRequiredService<IConfiguration>();

    public string RootTenant => Configuration["MultitenancySettings:DefaultTenantId"]!;

    public string AdminEmail => Configuration["MultitenancySettings:RootAdminEmail"]!;

    public string AdminPassword => Configuration["MultitenancySettings:DefaultAdminPassword"]!;

    public async Task InitializeAsync()
    {
        var admin = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres" };
        await using (var connection = new NpgsqlConnection(admin.ConnectionString))
        {
            await connection.OpenAsync();
            var name = new NpgsqlCommandBuilder().QuoteIdentifier(new NpgsqlConnectionStringBuilder(ConnectionString).Database!);
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }

        Directory.CreateDirectory(StandInData);
        _standIn = StandIn.StandInServer.Build(["--urls", "http://127.0.0.1:0", "--data", StandInData, "--jotform-key", JotformKey]);
        await _standIn.StartAsync();
        StandInUrl = _standIn.Urls.First();
        foreach (var (name, path) in new[] { ("GoogleDrive__ApiBaseUrl", "google/drive/v3/"), ("GoogleDrive__TokenUri", "google/token"),
                     ("SharePoint__GraphBaseUrl", "graph/v1.0/"), ("SharePoint__AuthorityHost", "microsoft/") })
        {
            Environment.SetEnvironmentVariable("DocumentSources__" + name, $"{StandInUrl}/{path}");
        }
        Environment.SetEnvironmentVariable("FcmSettings__BaseUrl", $"{StandInUrl}/fcm/");

        _ = Services; // starts the host: schema, seed, jobs
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        Mail.Dispose();
        if (_standIn is not null)
        {
            await _standIn.DisposeAsync();
        }
    }

    private Microsoft.AspNetCore.Builder.WebApplication? _standIn;

    /// <summary>The stand-in server for the outside services (stubs/StandIn), on a loopback port.</summary>
    public string StandInUrl { get; private set; } = string.Empty;

    /// <summary>The API key the Jotform stand-in accepts (long enough for the integration validators).</summary>
    public const string JotformKey = "jf-key-for-tests";

    /// <summary>The stand-in's data folder: files put here are what the outside services serve.</summary>
    public string StandInData { get; } = Path.Combine(Path.GetTempPath(), "pelrilia-standin-" + Guid.NewGuid().ToString("N"));

    /// <summary>A service account key the Google stand-in accepts.</summary>
    public static readonly string Pem = RSA.Create(2048).ExportRSAPrivateKeyPem();

    /// <summary>A client signed in as the given user (the root admin by default), from a device when given.</summary>
    public async Task<HttpClient> LoginAsync(string? email = null, string? password = null, string? tenant = null, string? deviceId = null, string? platform = null, string? pushToken = null)
    {
        var client = Client(tenant);
        var response = await client.PostAsJsonAsync("/api/v1/auth/tokens/login", new { email = email ?? AdminEmail, password = password ?? AdminPassword, deviceId, platform, pushToken });
        var body = await response.Json();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }

    public HttpClient Client(string? tenant = null)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("tenantid", tenant ?? RootTenant);
        return client;
    }

    /// <summary>Runs one SQL query (with parameters) against the test database.</summary>
    public async Task<object?> ScalarAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return await command.ExecuteScalarAsync();
    }

    /// <summary>Creates the user name@tenant.example (password Secret123) in the role, of the operator when given; returns its id.</summary>
    public async Task<string> CreateUserAsync(HttpClient admin, string name, Guid? operatorId = null, string role = "Operator")
    {
        var created = await admin.PostAsync("/api/v1/users/create", Form(("firstName", "First"), ("lastName", "Last"), ("email", $"{name}@tenant.example"),
            ("userName", name), ("password", "Secret123"), ("roleName", role), ("operatorId", operatorId)));
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        return (string)(await ScalarAsync("SELECT \"Id\" FROM \"Identity\".\"Users\" WHERE \"UserName\" = @u", ("u", name)))!;
    }

    /// <summary>A new user of the operator in the role (its administrators' by default), signed in (from a device when given).</summary>
    public async Task<HttpClient> OperatorUserAsync(HttpClient admin, Guid operatorId, string role = "Operator", string? deviceId = null, string? platform = null, string? pushToken = null)
    {
        var name = Unique("u");
        await CreateUserAsync(admin, name, operatorId, role);
        return await LoginAsync($"{name}@tenant.example", "Secret123", null, deviceId, platform, pushToken);
    }

    /// <summary>A Google Drive integration of a new operator on a new stand-in folder holding the given files.</summary>
    public async Task<(Guid Id, string Folder, Guid OperatorId)> DriveIntegrationAsync(HttpClient client, bool autoSync, params string[] files)
    {
        var name = Guid.NewGuid().ToString("N");
        var folder = Directory.CreateDirectory(Path.Combine(StandInData, "drive", name)).FullName;
        foreach (var file in files)
        {
            File.WriteAllText(Path.Combine(folder, file), file);
        }

        var (operatorId, _) = await OperatorsTests.CreateAsync(client);
        var id = await (await client.PostAsJsonAsync($"{Dms}/create", new
        {
            operatorId, name = "Drive", provider = "GoogleDrive", baseUrl = StandInUrl,
            username = "sync@sa.example", password = Pem, projectId = name, isAutoSync = autoSync, syncIntervalMinutes = 1440
        })).Data();
        return (id.GetGuid(), folder, operatorId);
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}

public static class HttpExtensions
{
    public const string Dms = "/api/v1/integrations/DMS";

    /// <summary>A file part of a <see cref="Form"/>.</summary>
    public record Upload(string FileName, string Text, string? Type = null);

    /// <summary>A multipart form of the fields; null values are left out.</summary>
    public static MultipartFormDataContent Form(params (string Name, object? Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
        {
            if (value is Upload upload)
            {
                var file = new ByteArrayContent(Encoding.UTF8.GetBytes(upload.Text));
                if (upload.Type is not null)
                {
                    file.Headers.ContentType = new MediaTypeHeaderValue(upload.Type);
                }

                form.Add(file, name, upload.FileName);
            }
            else if (value is not null)
            {
                form.Add(new StringContent(value.ToString()!), name);
            }
        }

        return form;
    }

    public static string Unique(string prefix) => $"{prefix}{Guid.NewGuid():N}"[..20];

    /// <summary>Waits up to a minute for the condition.</summary>
    public static async Task WaitAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; !await condition(); i++)
        {
            Assert.True(i < 120, "timed out");
            await Task.Delay(500);
        }
    }

    /// <summary>The id in the response's data, after checking it is 201 Created.</summary>
    public static async Task<Guid> CreatedAsync(this Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Data()).GetGuid();
    }

    public static async Task<JsonElement> GetDataAsync(this HttpClient client, string route) => await (await client.GetAsync(route)).Data();

    public static async Task<JsonElement[]> ListAsync(this HttpClient client, string route) => (await client.GetDataAsync(route)).EnumerateArray().ToArray();

    /// <summary>The integration's sync logs, newest first.</summary>
    public static async Task<List<JsonElement>> SyncLogsAsync(this HttpClient client, Guid id) =>
        (await client.GetDataAsync($"{Dms}/{id}/sync-logs?pageSize=50")).GetProperty("data").EnumerateArray().OrderByDescending(l => l.GetProperty("startedAt").GetDateTime()).ToList();

    /// <summary>The newest sync log once there are <paramref name="count"/> and the newest has the given status (or has ended).</summary>
    public static async Task<JsonElement> WaitForLogAsync(this HttpClient client, Guid id, int count, string? status = null)
    {
        List<JsonElement> logs = [];
        await WaitAsync(async () => (logs = await client.SyncLogsAsync(id)).Count == count
            && logs[0].GetProperty("status").GetString() is var s && (status == null ? s != "Started" : s == status));
        return logs[0];
    }

    /// <summary>Starts a sync of the integration and returns its log once it is the <paramref name="count"/>th and has ended.</summary>
    public static async Task<JsonElement> SyncAsync(this HttpClient client, Guid id, int count)
    {
        await (await client.PostAsJsonAsync($"{Dms}/{id}/sync", new { })).Data();
        return await client.WaitForLogAsync(id, count);
    }

    public static async Task<JsonElement> Json(this HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>The "data" of an ApiResponse, after checking the status.</summary>
    public static async Task<JsonElement> Data(this HttpResponseMessage response)
    {
        var body = await response.Json();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body.GetProperty("data");
    }
}
