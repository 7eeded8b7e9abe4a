using System.Net.Http.Headers;
using System.Net.Http.Json;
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

    /// <summary>A client signed in as the given user (the root admin by default).</summary>
    public async Task<HttpClient> LoginAsync(string? email = null, string? password = null, string? tenant = null)
    {
        var client = Client(tenant);
        var response = await client.PostAsJsonAsync("/api/v1/auth/tokens/login", new { email = email ?? AdminEmail, password = password ?? AdminPassword });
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
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}

public static class HttpExtensions
{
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
