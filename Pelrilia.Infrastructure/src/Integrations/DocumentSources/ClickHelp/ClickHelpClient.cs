/*
 * Wraps the ClickHelp REST API. The constructor sets the base address, timeout, Basic credentials
 * and a Polly retry policy on the HttpClient it is given, and these replace any values set earlier
 * on that instance. Every request goes through SendAsync, which applies the policy and turns a
 * failed status into an HttpRequestException. JSON is read and written with web defaults
 * (camelCase names, case-insensitive reading). An export is started with InitiateExportAsync, its
 * task key is polled by WaitForExportCompletionAsync, and a stored file is then read with
 * DownloadFromStorageAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Polly;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources.ClickHelp;

/// <summary>
/// The ClickHelp REST API under {BaseUrl}/api/v1/, with Basic authentication (login:apiKey).
/// Server errors and 429 are retried MaxRetries times (2, 4, 8 s); any other failure throws an
/// HttpRequestException carrying the status code.
/// </summary>
public class ClickHelpClient
{
    /// <summary>
    /// Shared by every call, so request bodies and responses use the same web naming rules.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly ILogger<ClickHelpClient> _logger;
    private readonly IAsyncPolicy<HttpResponseMessage> _retryPolicy;

    public ClickHelpSettings Settings { get; }

    public ClickHelpClient(HttpClient httpClient, ClickHelpSettings settings, ILogger<ClickHelpClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        Settings = settings;

        _httpClient.BaseAddress = new Uri(settings.BaseUrl.TrimEnd('/') + "/api/v1/");
        _httpClient.Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds);
        // The header value is base64 of "login:apiKey" in UTF-8, set once and sent on every
        // request.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Login}:{settings.ApiKey}")));

        // Transport exceptions, any status of 500 or above, and 429 are retried. The wait is
        // 2^attempt seconds, so the default MaxRetries of 3 gives waits of 2, 4 and 8 s. A
        // MaxRetries of 0 means no retry. Each retry is logged with its delay in milliseconds.
        _retryPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(settings.MaxRetries, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                (outcome, delay, attempt, _) => _logger.LogWarning("ClickHelp API request failed. Retry {RetryCount} after {Delay}ms", attempt, delay.TotalMilliseconds));
    }

    /// <summary>
    /// True when the credentials may list projects; a refusal throws.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // allowMissing is false, so a refused or failed call throws out of SendAsync. The method
        // never returns false.
        using var response = await SendAsync(HttpMethod.Get, "projects", null, false, cancellationToken);
        return true;
    }

    /// <summary>
    /// Null when the project is not found or not accessible.
    /// </summary>
    public async Task<ClickHelpProject?> GetProjectAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // allowMissing is true, so 404 and 403 reach this point instead of throwing, and both map
        // to null.
        using var response = await SendAsync(HttpMethod.Get, $"projects/{Uri.EscapeDataString(projectId)}", null, true, cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<ClickHelpProject>(JsonOptions, cancellationToken)
            : null;
    }

    /// <summary>
    /// Every project and publication, or only the children of parentId.
    /// </summary>
    public Task<List<ClickHelpProject>> GetProjectsAsync(string? parentId, CancellationToken cancellationToken = default) =>
        GetJsonAsync<List<ClickHelpProject>>(
            parentId == null ? "projects" : $"projects?parentId={Uri.EscapeDataString(parentId)}", cancellationToken);

    public async Task<ClickHelpExportResponse> InitiateExportAsync(string publicationId, ClickHelpExportRequest request, CancellationToken cancellationToken = default)
    {
        // The request is posted as a JSON body. The returned task key is what
        // WaitForExportCompletionAsync polls.
        using var response = await SendAsync(HttpMethod.Post, $"projects/{Uri.EscapeDataString(publicationId)}?action=export", request, false, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ClickHelpExportResponse>(JsonOptions, cancellationToken))!;
    }

    /// <summary>
    /// Polls the export task every 2 seconds until it has finished, for at most 10 minutes.
    /// </summary>
    public async Task<ClickHelpExportTask> WaitForExportCompletionAsync(string taskKey, CancellationToken cancellationToken = default)
    {
        // 300 polls with a 2-second delay between them is the 10-minute limit. The time spent on
        // each request is added on top.
        for (var poll = 0; poll < 300; poll++)
        {
            var task = await GetJsonAsync<ClickHelpExportTask>($"tasks/{Uri.EscapeDataString(taskKey)}", cancellationToken);
            // The task counts as done when it is finished or when IsSucceeded is set either way.
            // The caller must check IsSucceeded for failure.
            if (task.IsFinished || task.IsSucceeded != null)
            {
                return task;
            }

            // The cancellation token also ends the wait between polls.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException($"ClickHelp export task {taskKey} did not finish in 10 minutes.");
    }

    /// <summary>
    /// The bytes at a storage path such as "Storage/exports/guide-20250101120000.pdf".
    /// </summary>
    public async Task<Stream> DownloadFromStorageAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        // Each path segment is escaped separately so the slashes stay separators. For example,
        // "Storage/exports/my guide.pdf" becomes "Storage/exports/my%20guide.pdf".
        var path = string.Join('/', storagePath.Split('/').Select(Uri.EscapeDataString));
        var response = await SendAsync(HttpMethod.Get, $"storage/{path}", null, false, cancellationToken);
        // SendAsync asks for headers only, so this stream reads the body as it arrives. The caller
        // disposes the stream.
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    private async Task<T> GetJsonAsync<T>(string uri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, uri, null, false, cancellationToken);
        // The response is disposed once the body has been deserialized. A JSON body of null would
        // give null despite the non-null return type.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken))!;
    }

    /// <summary>
    /// A new HttpRequestMessage is built inside the policy delegate for each attempt, because a
    /// message cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string uri, object? body, bool allowMissing, CancellationToken cancellationToken)
    {
        var response = await _retryPolicy.ExecuteAsync(ct => _httpClient.SendAsync(
            new HttpRequestMessage(method, uri) { Content = body == null ? null : JsonContent.Create(body, options: JsonOptions) },
            HttpCompletionOption.ResponseHeadersRead, ct), cancellationToken);
        // Success, or, when allowMissing is true, 404 or 403, returns the open response for the
        // caller to read and dispose.
        if (response.IsSuccessStatusCode || allowMissing && response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
        {
            return response;
        }

        // The error body is read before disposing, so the exception message carries the server's
        // text together with the numeric and named status.
        var error = await response.Content.ReadAsStringAsync(cancellationToken);
        response.Dispose();
        throw new HttpRequestException($"ClickHelp API returned {(int)response.StatusCode} ({response.StatusCode}): {error}", null, response.StatusCode);
    }
}

public class ClickHelpSettings
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public string? BaseFolder { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// Used as the retry count for the policy built in the constructor.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
}

/// <summary>
/// A project or a publication (IsPublication), as GET projects lists them.
/// </summary>
public class ClickHelpProject
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Title { get; set; }
    public string? ParentId { get; set; }
    public string? SourceProjectId { get; set; }
    public bool IsPublication { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? CreatedOn { get; set; }
    public DateTime? ModifiedOn { get; set; }
    public string? FullUrl { get; set; }
    public string? Url { get; set; }
    public string? PublicUrl { get; set; }
    public string? Language { get; set; }
    public string? Version { get; set; }
}

public class ClickHelpPublication
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? ParentId { get; set; }
    public string? ParentUrl { get; set; }
    public string? FullUrl { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? Visibility { get; set; }
    public DateTime CreatedOn { get; set; }
}

/// <summary>
/// Format "Pdf" or "WebHelp"; OutputFileName is a path under "Storage/".
/// </summary>
public class ClickHelpExportRequest
{
    public string Format { get; set; } = "Pdf";
    public string OutputFileName { get; set; } = string.Empty;
    public string ExportPresetName { get; set; } = "Default";
}

public class ClickHelpExportResponse
{
    public string TaskKey { get; set; } = string.Empty;
}

/// <summary>
/// An export task; IsSucceeded stays null while it runs.
/// </summary>
public class ClickHelpExportTask
{
    public string TaskKey { get; set; } = string.Empty;
    public bool IsFinished { get; set; }
    /// <summary>
    /// Null while the task runs, true or false once it has an outcome.
    /// </summary>
    public bool? IsSucceeded { get; set; }
    public string? StatusText { get; set; }
    public string? OutputFileName { get; set; }
}
