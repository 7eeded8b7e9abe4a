/*
 * Wraps the Jotform REST API on behalf of one tenant operator per call, and keeps a local table of
 * that operator's forms in step with the API. SyncFormsFromApiAsync reads the account's form list
 * and fetches detail and question data for each form, with a semaphore limiting how many run at
 * once. It then upserts the results through the form repository, and GetFormsAsync later pages
 * over those stored rows without calling the API. The other public methods fetch form details,
 * submissions and reports live and map them to DTOs. Every outbound call goes through BuildUri and
 * SendJotformGetAsync, so the retry policy and the team header apply to all of them. After each
 * method's own 404 handling, where it has one, ValidateResponseAsync turns any remaining
 * non-success status into InvalidOperationException.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ardalis.Specification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.Forms;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Integrations.Jotform;

/// <summary>
/// Service for interacting with Jotform API to sync forms and their submissions for each operator
/// This service handles syncing Jotform forms per tenant operator, retrieving form details and submissions 
/// from Jotform API, and managing submission data for tenant operators
/// </summary>
public sealed class JotformService : IJotformService, IScopedService
{
    /// <summary>
    /// Injected client; the constructor sets its BaseAddress, Timeout and User-Agent header.
    /// Requests are always sent with absolute URIs, so BaseAddress only matters as the fallback
    /// BuildUri uses when a call passes no baseUrl.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<JotformService> _logger;
    /// <summary>
    /// Bound from the JotformSettings configuration section when that section exists, otherwise
    /// left at the type's defaults; either way ValidateSettings checks it before any value is used.
    /// </summary>
    private readonly JotformSettings _settings;
    /// <summary>
    /// Built once per instance in the constructor and shared by every request sent through
    /// SendJotformGetAsync.
    /// </summary>
    private readonly IAsyncPolicy<HttpResponseMessage> _retryPolicy;
    /// <summary>
    /// Limits how many forms FetchFormMetadataInParallelAsync processes at once. Each slot covers
    /// two concurrent requests (details and questions), so a limit of 5 allows up to 10 calls in
    /// flight. The semaphore belongs to this instance, so separate service instances do not share
    /// the cap.
    /// </summary>
    private readonly SemaphoreSlim _concurrencyLimiter;
    /// <summary>
    /// Store of synced JotformForm rows: GetFormsAsync only reads it, and SyncFormsToDatabaseAsync
    /// is the only method that writes it.
    /// </summary>
    private readonly IRepository<JotformForm> _formRepository;

    /// <summary>
    /// JSON serialization options for Jotform API responses
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JotformIntConverter() }
    };

    /// <summary>
    /// Initializes a new instance of the JotformService
    /// </summary>
    public JotformService(
        HttpClient httpClient,
        IConfiguration config,
        ILogger<JotformService> logger,
        IRepository<JotformForm> formRepository)
    {
        _httpClient = httpClient;
        _logger = logger;
        _formRepository = formRepository;

        // A missing section leaves every setting at the JotformSettings defaults instead of
        // failing; Bind only overwrites the properties that configuration actually supplies.
        var section = config.GetSection("JotformSettings");
        _settings = new JotformSettings();
        if (section.Exists())
        {
            section.Bind(_settings);
        }

        // Runs before any setting is used, so an out-of-range timeout, retry count or concurrency
        // limit fails here with a message naming the setting, rather than inside HttpClient, Polly
        // or SemaphoreSlim further down.
        ValidateSettings();

        // The trailing slash matters: BuildUri appends relative paths to BaseAddress.ToString(),
        // so a configured base ending in a path segment keeps that segment, and extra trailing
        // slashes collapse to one.
        var baseUrl = !string.IsNullOrWhiteSpace(_settings.BaseUrl) ? _settings.BaseUrl.TrimEnd('/') + "/" : "https://api.jotform.com/";
        _httpClient.BaseAddress = new Uri(baseUrl);
        // Applies to each attempt separately. A timed-out attempt surfaces as
        // TaskCanceledException with an inner TimeoutException, which the public methods' timeout
        // catch blocks filter on; the retry policy below does not retry it, since it only handles
        // HttpRequestException.
        _httpClient.Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds);
        // Added to DefaultRequestHeaders, so it goes on every request this client sends, alongside
        // any per-request team header.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "Pelrilia-API/1.0");

        // Retries network exceptions and the statuses IsTransientError lists, waiting 2^attempt
        // seconds. With MaxRetries 3 the waits are 2, 4 and 8 seconds, 14 in all; MaxRetries 0
        // means a single attempt. When retries run out on a status, that last response is returned
        // rather than thrown, so ValidateResponseAsync still sees it.
        _retryPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(msg => IsTransientError(msg.StatusCode))
            .WaitAndRetryAsync(
                _settings.MaxRetries,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    // For an exception outcome Result is null, so the status falls back to a fixed
                    // label, and errorType tells the two cases apart in the log.
                    var statusCode = outcome.Result?.StatusCode.ToString() ?? "NetworkError";
                    var errorType = outcome.Exception != null ? "NetworkException" : "TransientServerError";
                    _logger.LogWarning(
                        "Jotform API request failed ({ErrorType}, Status: {StatusCode}). Retry {RetryCount}/{MaxRetries} after {Delay}ms",
                        errorType, statusCode, retryCount, _settings.MaxRetries, timespan.TotalMilliseconds);
                });

        // Initial and maximum counts are equal, so all slots start free, and a Release without a
        // matching Wait would throw SemaphoreFullException.
        _concurrencyLimiter = new SemaphoreSlim(
            _settings.MaxConcurrentRequests,
            _settings.MaxConcurrentRequests);
    }

    /// <summary>
    /// Envelope of the /user/forms list response; Content holds the form entries that
    /// SyncFormsFromApiAsync filters and maps.
    /// </summary>
    private sealed class JotformFormsResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        public List<JotformFormItem>? Content { get; set; }
    }

    /// <summary>
    /// One entry of the forms list. The snake_case date fields need JsonPropertyName because the
    /// camel-case policy would otherwise look for keys like createdAt. Dates stay as strings and
    /// are converted later by ParseJotformDate and ParseJotformDateNullable.
    /// </summary>
    private sealed class JotformFormItem
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Status { get; set; }
        public string? Url { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        [JsonPropertyName("last_submission")] public string? LastSubmission { get; set; }
    }

    /// <summary>
    /// Envelope of the /form/{id} response; its single Content object feeds GetFormDetailsAsync.
    /// </summary>
    private sealed class JotformFormDetailsResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        public JotformFormDetailsItem? Content { get; set; }
    }

    private sealed class JotformFormDetailsItem
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Status { get; set; }
        public string? Url { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        /// <summary>
        /// Count, New and Today are nullable, so absent fields map to 0 in GetFormDetailsAsync. New
        /// and Today also name JotformIntConverter in an attribute, in addition to
        /// SerializerOptions registering it.
        /// </summary>
        public int? Count { get; set; }
        [JsonPropertyName("new")]
        [JsonConverter(typeof(JotformIntConverter))]
        public int? New { get; set; }
        [JsonPropertyName("today")]
        [JsonConverter(typeof(JotformIntConverter))]
        public int? Today { get; set; }
    }

    /// <summary>
    /// Envelope of a submissions page; ResultSet, when present, supplies the paging numbers
    /// GetFormSubmissionsAsync returns.
    /// </summary>
    private sealed class JotformSubmissionsApiResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        public List<JotformSubmissionItem>? Content { get; set; }
        public JotformResultSet? ResultSet { get; set; }
    }

    /// <summary>
    /// These properties carry no JsonPropertyName, so with the camel-case policy they bind to keys
    /// such as formId and createdAt, matched ignoring case.
    /// </summary>
    private sealed class JotformSubmissionItem
    {
        public string? Id { get; set; }
        public string? FormId { get; set; }
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Keyed by the API's answer key; the submission methods flatten each value to a single
        /// object for the DTO.
        /// </summary>
        public Dictionary<string, JotformAnswerItem>? Answers { get; set; }
    }

    private sealed class JotformAnswerItem
    {
        public string? Name { get; set; }
        public string? Type { get; set; }
        /// <summary>
        /// Typed as object, so System.Text.Json fills it with a JsonElement whatever the JSON
        /// shape, and leaves it null for a JSON null or a missing field. That null is what lets the
        /// mappers fall back to Text and then PrettyFormat.
        /// </summary>
        public object? Answer { get; set; }
        public string? Text { get; set; }
        public string? PrettyFormat { get; set; }
    }

    /// <summary>
    /// Envelope of the single-submission endpoint used by GetSubmissionAsync.
    /// </summary>
    private sealed class JotformSubmissionApiResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        public JotformSubmissionItem? Content { get; set; }
    }

    /// <summary>
    /// Envelope of the /form/{id}/reports response used by GetFormReportsAsync.
    /// </summary>
    private sealed class JotformReportsApiResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        public List<JotformReportItem>? Content { get; set; }
    }

    private sealed class JotformReportItem
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Type { get; set; }
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
    }

    private sealed class JotformQuestionsResponse
    {
        public int ResponseCode { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement because CountQuestions accepts an object, an array or a
        /// JSON-encoded string. When the key is absent this stays default(JsonElement), whose
        /// ValueKind is Undefined, and GetFormQuestionsCountAsync checks for exactly that.
        /// </summary>
        public JsonElement Content { get; set; }
    }

    /// <summary>
    /// Paging block of a submissions response. Its fields are plain ints, so a block that is
    /// present but lacks a field reads that field as 0 rather than falling back to the requested
    /// value.
    /// </summary>
    private sealed class JotformResultSet
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int Count { get; set; }
    }



    /// <summary>
    /// Gets forms for a specific tenant operator from the database
    /// </summary>
    public async Task<JotformFormsListResponseDto> GetFormsAsync(
        Guid operatorId,
        int offset = 0,
        int limit = 100,
        bool forceRefresh = false,
        bool? isTraining = null,
        bool? isForm = null,
        string? apiKey = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Same bounds as GetFormSubmissionsAsync, checked before the repository is touched: offset
        // must be 0 or more and limit 1 to 1000, so a limit of 0 or 1001 throws ArgumentException.
        if (offset < 0)
        {
            throw new ArgumentException("Offset must be non-negative.", nameof(offset));
        }

        if (limit < 1 || limit > 1000)
        {
            throw new ArgumentException("Limit must be between 1 and 1000.", nameof(limit));
        }

        try
        {
            // Loads every matching row and only pages in memory afterwards. Guid.Empty is passed
            // to the specification as null and DateTime.MinValue as its date argument; which rows
            // those values select is decided by GetFreshJotformFormsSpecification. isTraining and
            // isForm are passed through unchanged.
            var forms = await _formRepository.ListAsync(
                new GetFreshJotformFormsSpecification(
                    operatorId == Guid.Empty ? null : operatorId,
                    DateTime.MinValue,
                    isTraining,
                    isForm),
                cancellationToken);

            // Paging follows Title order. With 250 matching forms, offset 200 and limit 100 return
            // the last 50 titles, and an offset past the end returns an empty list.
            var pagedForms = forms
                .OrderBy(f => f.Title)
                .Skip(offset)
                .Take(limit)
                .Select(f => new JotformFormDto
                {
                    Id = f.ExternalFormId,
                    OperatorId = f.OperatorId,
                    Title = f.Title,
                    Status = f.Status,
                    Url = f.Url,
                    CreatedAt = f.CreatedAt,
                    UpdatedAt = f.UpdatedAt,
                    LastSubmission = f.LastSubmission,
                    SubmissionCount = f.SubmissionCount,
                    QuestionsCount = f.QuestionsCount,
                    NewCount = f.NewCount,
                    IsTraining = f.IsTraining,
                    IsForm = f.IsForm
                })
                .ToList();

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation(
                    "Retrieved {Count} forms from database for operator {OperatorId}. Filters: IsTraining={IsTraining}, IsForm={IsForm}",
                    pagedForms.Count, operatorId, isTraining?.ToString() ?? "null", isForm?.ToString() ?? "null");
            }

            // LimitLeft is -1 because no API call is made here; -1 is also what ExtractLimitLeft
            // yields when no quota header is found.
            return new JotformFormsListResponseDto
            {
                Forms = pagedForms,
                LimitLeft = -1
            };
        }
        catch (Exception ex)
        {
            // Logged and rethrown unchanged, so callers still see the repository's own exception
            // type.
            _logger.LogError(ex, "Error retrieving Jotform forms from database for operator {OperatorId}", operatorId);
            throw;
        }
    }

    /// <summary>
    /// Syncs forms from Jotform API for a specific tenant operator
    /// </summary>
    public async Task<(int formsCount, int limitLeft)> SyncFormsFromApiAsync(
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default)
    {
        // This method requires both apiKey and baseUrl up front, and the metadata calls below
        // reuse them. BuildUri therefore never falls back to the HttpClient base address during a
        // sync.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API key is required.", nameof(apiKey));
        }

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));
        }

        var endpoint = "/user/forms";

        try
        {
            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Syncing Jotform forms from API for operator {OperatorId}", operatorId);
            }

            // A single request with offset 0 and limit 1000. No further pages are requested, so
            // only forms in that one response are synced.
            var requestUri = BuildUri(endpoint, new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey,
                ["offset"] = "0",
                ["limit"] = "1000" // Get all forms for sync
            }, baseUrl);

            // Goes through the retry policy, so a 5xx or 429 response only reaches the next line
            // after every retry has been used.
            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);
            
            // Throws InvalidOperationException on any non-success status, 404 included; that lands
            // in the general catch below and is rethrown as is.
            await ValidateResponseAsync(response, endpoint, cancellationToken);

            // Quota is read from this list response only. The per-form metadata calls that follow
            // also send requests, but their headers are not read, so the value returned is the one
            // reported with the list.
            var limitLeft = ExtractLimitLeft(response);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint}:\n{ResponseJson}", endpoint, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformFormsResponse>(jsonContent, SerializerOptions);

            // A body that deserializes to null, or has no content array, ends the sync without
            // touching the database; the quota is still returned.
            if (jotformResponse?.Content == null)
            {
                _logger.LogWarning("Jotform API returned null content for forms list");
                
                return (0, limitLeft);
            }

            // Drops entries without an Id or Title, and any whose Status is DELETED in any letter
            // case. Counts start at 0 and are filled in by FetchFormMetadataInParallelAsync.
            // IsTraining and IsForm are set false here, but SyncFormsToDatabaseAsync passes
            // neither to the entity, so the sync does not write them.
            var forms = jotformResponse.Content
                .Where(x => !string.IsNullOrWhiteSpace(x.Id) &&
                            !string.IsNullOrWhiteSpace(x.Title) &&
                            !string.Equals(x.Status, "DELETED", StringComparison.OrdinalIgnoreCase))
                .Select(x => new JotformFormDto
                {
                    Id = x.Id!,
                    OperatorId = operatorId,
                    Title = x.Title!,
                    Status = x.Status,
                    Url = x.Url,
                    CreatedAt = ParseJotformDate(x.CreatedAt),
                    UpdatedAt = ParseJotformDate(x.UpdatedAt),
                    LastSubmission = ParseJotformDateNullable(x.LastSubmission),
                    SubmissionCount = 0,
                    QuestionsCount = 0,
                    NewCount = 0,
                    IsTraining = false,
                    IsForm = false
                })
                .ToList();

            // Skipped for an empty list, so no tasks are created. Most per-form failures are
            // absorbed inside that method, so one bad form does not fail the whole sync.
            if (forms.Count > 0)
            {
                await FetchFormMetadataInParallelAsync(forms, operatorId, apiKey, baseUrl, teamId, cancellationToken);
            }

            // Runs after the metadata merge, so stored counts are the fetched ones, or 0 for forms
            // whose fetch failed.
            await SyncFormsToDatabaseAsync(operatorId, forms, cancellationToken);

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation(
                    "Successfully synced {Count} forms from Jotform API to database for operator {OperatorId}. API limit left: {LimitLeft}",
                    forms.Count, operatorId, limitLeft);
            }

            // The count is of forms handed to the database step, not of rows written. A form whose
            // external id belongs to another operator is skipped there but still counted.
            return (forms.Count, limitLeft);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex,
                "Network error while syncing Jotform forms from {Endpoint}",
                endpoint);
            // Reached when retries end on an exception; the original is kept as InnerException.
            throw new InvalidOperationException("Failed to connect to Jotform API: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            // Only HttpClient timeouts match this filter. A cancellation requested through
            // cancellationToken carries no TimeoutException, so it falls through to the general
            // catch and is rethrown unchanged.
            _logger.LogError(ex,
                "Timeout while syncing Jotform forms from {Endpoint}",
                endpoint);
            throw new InvalidOperationException(
                $"Request to Jotform API timed out after {_settings.TimeoutSeconds} seconds.", ex);
        }
        catch (JsonException ex)
        {
            // Raised by JsonSerializer.Deserialize when the body is not valid JSON for
            // JotformFormsResponse.
            _logger.LogError(ex,
                "Failed to deserialize Jotform forms response from {Endpoint}",
                endpoint);
            throw new InvalidOperationException("Invalid response format from Jotform API.", ex);
        }
        catch (Exception ex)
        {
            // Covers the InvalidOperationException from ValidateResponseAsync, repository errors
            // from SyncFormsToDatabaseAsync and caller cancellation; each is logged and rethrown
            // unchanged.
            _logger.LogError(ex,
                "Unexpected error while syncing Jotform forms from {Endpoint}",
                endpoint);
            throw;
        }
    }

    /// <summary>
    /// Gets form details for a specific form ID for a tenant operator
    /// </summary>
    public async Task<JotformFormDetailsDto?> GetFormDetailsAsync(
        string formId,
        Guid operatorId,
        string apiKey,
        string baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default)
    {
        // Only formId is checked here. FetchFormMetadataInParallelAsync reaches this method with
        // an apiKey and baseUrl already checked by SyncFormsFromApiAsync.
        if (string.IsNullOrWhiteSpace(formId))
        {
            throw new ArgumentException("Form ID cannot be null or empty.", nameof(formId));
        }

        var endpoint = $"/form/{formId}";

        try
        {
            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Fetching Jotform form details for FormId: {FormId}", formId);
            }

            var requestUri = BuildUri(endpoint, new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey
            }, baseUrl);

            // A missing form becomes null just below, before ValidateResponseAsync, which would
            // otherwise throw on 404. Since 404 is not transient, it arrives without any retries.
            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);

            // Handle 404 specifically
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Jotform form not found: {FormId}", formId);
                return null;
            }

            await ValidateResponseAsync(response, endpoint, cancellationToken);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint} (FormId: {FormId}):\n{ResponseJson}", endpoint, formId, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformFormDetailsResponse>(jsonContent, SerializerOptions);

            // Null content also yields null, so the return value alone does not tell a missing
            // form from an empty body.
            if (jotformResponse?.Content == null)
            {
                _logger.LogWarning("Jotform API returned null content for form details: {FormId}", formId);
                return null;
            }

            var item = jotformResponse.Content;
            // Missing fields get fallbacks: the id falls back to the requested formId, status to
            // UNKNOWN, counts to 0, and dates to DateTime.MinValue through ParseJotformDate. The
            // metadata merge treats that value as an unknown date.
            var details = new JotformFormDetailsDto
            {
                Id = item.Id ?? formId,
                OperatorId = operatorId,
                Title = item.Title ?? string.Empty,
                Status = item.Status ?? "UNKNOWN",
                Url = item.Url ?? string.Empty,
                CreatedAt = ParseJotformDate(item.CreatedAt),
                UpdatedAt = ParseJotformDate(item.UpdatedAt),
                Count = item.Count ?? 0,
                New = item.New ?? 0,
                Today = item.Today ?? 0
            };

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Successfully fetched form details for FormId: {FormId}", formId);
            }

            return details;
        }
        catch (HttpRequestException ex)
        {
            // Wrapped the same way as in the other API methods; when this runs inside
            // FetchFormMetadataInParallelAsync, the exception is caught there and the form gets
            // default values.
            _logger.LogError(ex,
                "Network error while fetching Jotform form details for {FormId}", formId);
            throw new InvalidOperationException("Failed to connect to Jotform API: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex,
                "Timeout while fetching Jotform form details for {FormId}", formId);
            throw new InvalidOperationException(
                $"Request to Jotform API timed out after {_settings.TimeoutSeconds} seconds.", ex);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "Failed to deserialize Jotform form details response for {FormId}", formId);
            throw new InvalidOperationException("Invalid response format from Jotform API.", ex);
        }
        catch (Exception ex)
        {
            // Includes ValidateResponseAsync failures, such as 401 or a 429 that outlasted the
            // retries, and caller cancellation.
            _logger.LogError(ex,
                "Unexpected error while fetching Jotform form details for {FormId}", formId);
            throw;
        }
    }

    /// <summary>
    /// Gets submissions for a specific form from Jotform API for a tenant operator
    /// </summary>
    public async Task<JotformSubmissionsListDto> GetFormSubmissionsAsync(
        string formId,
        Guid operatorId,
        int offset = 0,
        int limit = 100,
        Dictionary<string, string>? filter = null,
        string? orderBy = null,
        string? apiKey = null,
        string? baseUrl = null,
        string? teamId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(formId))
        {
            throw new ArgumentException("Form ID cannot be null or empty.", nameof(formId));
        }

        // Bounds match GetFormsAsync: offset 0 or more, limit 1 to 1000, both checked before any
        // request.
        if (offset < 0)
        {
            throw new ArgumentException("Offset must be non-negative.", nameof(offset));
        }

        if (limit < 1 || limit > 1000)
        {
            throw new ArgumentException("Limit must be between 1 and 1000.", nameof(limit));
        }

        var endpoint = $"/form/{formId}/submissions";

        try
        {
            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation(
                    "Fetching submissions for FormId: {FormId}, Offset: {Offset}, Limit: {Limit}",
                    formId, offset, limit);
            }

            // Every value passes to BuildUri, which escapes each key and value and requires none
            // of them to be null.
            var queryParams = new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey,
                ["offset"] = offset.ToString(),
                ["limit"] = limit.ToString()
            };

            // Add filters if provided
            if (filter != null)
            {
                // Each filter entry becomes a filter[key] parameter: {"status":"ACTIVE"} is sent
                // as filter%5Bstatus%5D=ACTIVE once BuildUri escapes the brackets. The prefix
                // keeps filter keys from overwriting apiKey, offset or limit.
                foreach (var kvp in filter)
                {
                    queryParams[$"filter[{kvp.Key}]"] = kvp.Value;
                }
            }

            // Add orderBy if provided
            if (!string.IsNullOrEmpty(orderBy))
            {
                // Sent under the lower-case key orderby; a null or empty orderBy adds nothing.
                queryParams["orderby"] = orderBy;
            }

            var requestUri = BuildUri(endpoint, queryParams, baseUrl);

            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);

            // Unlike GetFormDetailsAsync and GetSubmissionAsync, a missing form is an error here.
            // The InvalidOperationException goes to the general catch, is logged as unexpected and
            // rethrown.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Jotform form not found for submissions: {FormId}", formId);
                throw new InvalidOperationException($"Form {formId} not found.");
            }

            await ValidateResponseAsync(response, endpoint, cancellationToken);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint} (FormId: {FormId}):\n{ResponseJson}", endpoint, formId, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformSubmissionsApiResponse>(jsonContent, SerializerOptions);

            // The empty result echoes the requested offset and limit, with TotalCount 0.
            if (jotformResponse?.Content == null)
            {
                _logger.LogWarning("Jotform API returned null content for submissions: {FormId}", formId);
                return new JotformSubmissionsListDto
                {
                    Submissions = new List<JotformSubmissionDto>(),
                    TotalCount = 0,
                    Offset = offset,
                    Limit = limit
                };
            }

            // Each answer value is the first non-null of Answer, Text and PrettyFormat, else an
            // empty string; a missing Answers map yields an empty dictionary. FormId falls back to
            // the requested formId and Status to ACTIVE.
            var submissions = jotformResponse.Content.Select(s => new JotformSubmissionDto
            {
                Id = s.Id ?? string.Empty,
                FormId = s.FormId ?? formId,
                OperatorId = operatorId,
                CreatedAt = ParseJotformDate(s.CreatedAt),
                UpdatedAt = ParseJotformDate(s.UpdatedAt),
                Status = s.Status ?? "ACTIVE",
                Answers = (s.Answers ?? new Dictionary<string, JotformAnswerItem>())
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value.Answer ?? kvp.Value.Text ?? kvp.Value.PrettyFormat ?? string.Empty)
            }).ToList();

            // ResultSet wins when present: with resultSet offset 0, limit 100 and count 37, those
            // three numbers are returned even if Content holds fewer items. Without it, TotalCount
            // is the item count on this page, and offset and limit echo the request.
            var result = new JotformSubmissionsListDto
            {
                Submissions = submissions,
                TotalCount = jotformResponse.ResultSet?.Count ?? jotformResponse.Content.Count,
                Offset = jotformResponse.ResultSet?.Offset ?? offset,
                Limit = jotformResponse.ResultSet?.Limit ?? limit
            };

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation(
                    "Successfully fetched {Count} submissions for FormId: {FormId}",
                    result.Submissions.Count, formId);
            }

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex,
                "Network error while fetching Jotform submissions for {FormId}", formId);
            throw new InvalidOperationException("Failed to connect to Jotform API: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex,
                "Timeout while fetching Jotform submissions for {FormId}", formId);
            throw new InvalidOperationException(
                $"Request to Jotform API timed out after {_settings.TimeoutSeconds} seconds.", ex);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "Failed to deserialize Jotform submissions response for {FormId}", formId);
            throw new InvalidOperationException("Invalid response format from Jotform API.", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unexpected error while fetching Jotform submissions for {FormId}", formId);
            throw;
        }
    }

    /// <summary>
    /// Gets a specific submission by ID
    /// </summary>
    public async Task<JotformSubmissionDto?> GetSubmissionAsync(
        string submissionId,
        Guid operatorId,
        string? apiKey,
        string? baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(submissionId))
        {
            throw new ArgumentException("Submission ID cannot be null or empty.", nameof(submissionId));
        }

        var endpoint = $"/submission/{submissionId}";

        try
        {
            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Fetching Jotform submission: {SubmissionId}", submissionId);
            }

            var requestUri = BuildUri(endpoint, new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey
            }, baseUrl);

            // A 404 becomes null below without retries, before ValidateResponseAsync can throw on
            // it.
            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Jotform submission not found: {SubmissionId}", submissionId);
                return null;
            }

            await ValidateResponseAsync(response, endpoint, cancellationToken);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint} (SubmissionId: {SubmissionId}):\n{ResponseJson}", endpoint, submissionId, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformSubmissionApiResponse>(jsonContent, SerializerOptions);

            if (jotformResponse?.Content == null)
            {
                _logger.LogWarning("Jotform API returned null content for submission: {SubmissionId}", submissionId);
                return null;
            }

            var item = jotformResponse.Content;
            // Mapped like one item in GetFormSubmissionsAsync, except that FormId falls back to an
            // empty string because no form id is known here.
            var submission = new JotformSubmissionDto
            {
                Id = item.Id ?? string.Empty,
                FormId = item.FormId ?? string.Empty,
                OperatorId = operatorId,
                CreatedAt = ParseJotformDate(item.CreatedAt),
                UpdatedAt = ParseJotformDate(item.UpdatedAt),
                Status = item.Status ?? "ACTIVE",
                Answers = (item.Answers ?? new Dictionary<string, JotformAnswerItem>())
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value.Answer ?? kvp.Value.Text ?? kvp.Value.PrettyFormat ?? string.Empty)
            };

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Successfully fetched submission: {SubmissionId}", submissionId);
            }

            return submission;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex,
                "Network error while fetching Jotform submission {SubmissionId}", submissionId);
            throw new InvalidOperationException("Failed to connect to Jotform API: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex,
                "Timeout while fetching Jotform submission {SubmissionId}", submissionId);
            throw new InvalidOperationException(
                $"Request to Jotform API timed out after {_settings.TimeoutSeconds} seconds.", ex);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "Failed to deserialize Jotform submission response for {SubmissionId}", submissionId);
            throw new InvalidOperationException("Invalid response format from Jotform API.", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unexpected error while fetching Jotform submission {SubmissionId}", submissionId);
            throw;
        }
    }

    /// <summary>
    /// Gets reports for a specific form
    /// </summary>
    public async Task<JotformReportsListDto> GetFormReportsAsync(
        string formId,
        Guid operatorId,
        string? apiKey,
        string? baseUrl,
        string? teamId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(formId))
        {
            throw new ArgumentException("Form ID cannot be null or empty.", nameof(formId));
        }

        var endpoint = $"/form/{formId}/reports";

        try
        {
            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Fetching reports for FormId: {FormId}", formId);
            }

            var requestUri = BuildUri(endpoint, new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey
            }, baseUrl);

            // A missing form and null content both produce an empty report list, never null, so
            // callers can always enumerate Reports.
            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Jotform form not found for reports: {FormId}", formId);
                return new JotformReportsListDto { Reports = new List<JotformReportDto>() };
            }

            await ValidateResponseAsync(response, endpoint, cancellationToken);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint} (FormId: {FormId}):\n{ResponseJson}", endpoint, formId, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformReportsApiResponse>(jsonContent, SerializerOptions);

            if (jotformResponse?.Content == null)
            {
                _logger.LogWarning("Jotform API returned null content for reports: {FormId}", formId);
                return new JotformReportsListDto { Reports = new List<JotformReportDto>() };
            }

            // Missing id, title or type become empty strings, and unparsable dates become
            // DateTime.MinValue.
            var reports = jotformResponse.Content.Select(r => new JotformReportDto
            {
                Id = r.Id ?? string.Empty,
                Title = r.Title ?? string.Empty,
                Type = r.Type ?? string.Empty,
                OperatorId = operatorId,
                CreatedAt = ParseJotformDate(r.CreatedAt),
                UpdatedAt = ParseJotformDate(r.UpdatedAt)
            }).ToList();

            var result = new JotformReportsListDto
            {
                Reports = reports
            };

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation(
                    "Successfully fetched {Count} reports for FormId: {FormId}",
                    result.Reports.Count, formId);
            }

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex,
                "Network error while fetching Jotform reports for {FormId}", formId);
            throw new InvalidOperationException("Failed to connect to Jotform API: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogError(ex,
                "Timeout while fetching Jotform reports for {FormId}", formId);
            throw new InvalidOperationException(
                $"Request to Jotform API timed out after {_settings.TimeoutSeconds} seconds.", ex);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex,
                "Failed to deserialize Jotform reports response for {FormId}", formId);
            throw new InvalidOperationException("Invalid response format from Jotform API.", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unexpected error while fetching Jotform reports for {FormId}", formId);
            throw;
        }
    }


    /// <summary>
    /// Validates configuration settings
    /// </summary>
    private void ValidateSettings()
    {
        // BaseUrl is optional but if provided, must be valid
        if (!string.IsNullOrWhiteSpace(_settings.BaseUrl))
        {
            // Only checked when set; a blank BaseUrl means the constructor uses its built-in
            // default address.
            if (!Uri.TryCreate(_settings.BaseUrl, UriKind.Absolute, out _))
            {
                throw new InvalidOperationException(
                    $"JotformSettings:BaseUrl must be a valid absolute URL if provided. Current value: {_settings.BaseUrl}");
            }
        }

        // Accepted ranges: TimeoutSeconds 1 to 300, MaxRetries 0 to 10, MaxConcurrentRequests 1 to
        // 50. With MaxRetries 10, the last wait alone is 2^10 = 1024 seconds.
        if (_settings.TimeoutSeconds < 1 || _settings.TimeoutSeconds > 300)
        {
            throw new InvalidOperationException(
                $"JotformSettings:TimeoutSeconds must be between 1 and 300. Current value: {_settings.TimeoutSeconds}");
        }

        if (_settings.MaxRetries < 0 || _settings.MaxRetries > 10)
        {
            throw new InvalidOperationException(
                $"JotformSettings:MaxRetries must be between 0 and 10. Current value: {_settings.MaxRetries}");
        }

        // At least 1 is required because the constructor uses this value as both the initial and
        // maximum SemaphoreSlim count.
        if (_settings.MaxConcurrentRequests < 1 || _settings.MaxConcurrentRequests > 50)
        {
            throw new InvalidOperationException(
                $"JotformSettings:MaxConcurrentRequests must be between 1 and 50. Current value: {_settings.MaxConcurrentRequests}");
        }
    }

    /// <summary>
    /// Validates HTTP response from Jotform API
    /// </summary>
    private async Task ValidateResponseAsync(
        HttpResponseMessage response,
        string endpoint,
        CancellationToken cancellationToken)
    {
        // 401 and 429 are checked first so they get their own messages; the generic branch would
        // otherwise take them. A 429 reaching here has already gone through every retry, since
        // IsTransientError treats it as transient.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogError(
                "Jotform API request unauthorized. Check API key configuration. Endpoint: {Endpoint}",
                endpoint);
            throw new InvalidOperationException(
                "Jotform API request unauthorized. Please verify your API key is correct and has the necessary permissions.");
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            _logger.LogWarning(
                "Jotform API rate limit exceeded. Endpoint: {Endpoint}",
                endpoint);
            throw new InvalidOperationException(
                "Jotform API rate limit exceeded. Please try again later.");
        }

        // Every other non-success status, including 404 for callers that do not handle it first,
        // has its body read and put into the exception message.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError(
                "Jotform API returned error status {StatusCode} for endpoint {Endpoint}. Response: {Response}",
                response.StatusCode, endpoint, errorContent);
            throw new InvalidOperationException(
                $"Jotform API returned error status {response.StatusCode} for endpoint {endpoint}. Response: {errorContent}");
        }
    }

    /// <summary>
    /// Checks if HTTP status code represents a transient error that should be retried
    /// </summary>
    private static bool IsTransientError(HttpStatusCode statusCode)
    {
        // True for 500, 502, 503, 504 and 429; anything else, such as 400, 401 or 404, is handed
        // back at once without retries.
        return statusCode == HttpStatusCode.InternalServerError ||
               statusCode == HttpStatusCode.BadGateway ||
               statusCode == HttpStatusCode.ServiceUnavailable ||
               statusCode == HttpStatusCode.GatewayTimeout ||
               statusCode == HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Fetches form metadata for multiple forms in parallel with concurrency control
    /// </summary>
    private async Task FetchFormMetadataInParallelAsync(
        List<JotformFormDto> forms,
        Guid operatorId,
        string? apiKey,
        string? baseUrl,
        string? teamId,
        CancellationToken cancellationToken)
    {
        // Select is lazy, so the tasks start when Task.WhenAll below enumerates them. The
        // semaphore then decides how many get past WaitAsync at once.
        var metadataTasks = forms.Select(async form =>
        {
            // Wait for semaphore with proper cancellation handling
            await _concurrencyLimiter.WaitAsync(cancellationToken);
            // WaitAsync sits outside the try, so a cancelled wait throws
            // OperationCanceledException without reaching finally and never releases a slot it did
            // not take. That exception is not caught here and fails the Task.WhenAll below.
            try
            {
                // Fetch details and questions count in parallel
                var detailsTask = GetFormDetailsAsync(form.Id, operatorId, apiKey, baseUrl, teamId, cancellationToken);
                // Details and question count run at the same time within one slot.
                // GetFormQuestionsCountAsync returns 0 instead of throwing, while
                // GetFormDetailsAsync throws on most errors, which the catch below turns into
                // defaults.
                var questionsCountTask = GetFormQuestionsCountAsync(form.Id, apiKey, baseUrl, teamId, cancellationToken);

                // WhenAll surfaces a details failure; the awaits that follow only read tasks that
                // have already finished.
                await Task.WhenAll(detailsTask, questionsCountTask);

                var details = await detailsTask;
                var questionsCount = await questionsCountTask;

                // A null details result (404 or empty content) maps to 0 counts and
                // DateTime.MinValue dates, the same values as the failure path.
                return (
                    FormId: form.Id,
                    SubmissionCount: details?.Count ?? 0,
                    QuestionsCount: questionsCount,
                    NewCount: details?.New ?? 0,
                    CreatedAt: details?.CreatedAt ?? DateTime.MinValue,
                    UpdatedAt: details?.UpdatedAt ?? DateTime.MinValue
                );
            }
            catch (Exception ex)
            {
                // A failure for one form is logged and replaced by zeros so the other forms still
                // complete; finally releases the slot in either case.
                _logger.LogWarning(ex,
                    "Failed to fetch metadata for form {FormId}. Using default values.",
                    form.Id);
                return (
                    FormId: form.Id,
                    SubmissionCount: 0,
                    QuestionsCount: 0,
                    NewCount: 0,
                    CreatedAt: DateTime.MinValue,
                    UpdatedAt: DateTime.MinValue
                );
            }
            finally
            {
                _concurrencyLimiter.Release();
            }
        });

        var results = await Task.WhenAll(metadataTasks);

        // Update forms with fetched metadata using dictionary for O(n) lookup
        var metadataDict = results.ToDictionary(r => r.FormId);
        // The ToDictionary above throws ArgumentException if two forms in the list share an Id,
        // and nothing in this method catches it.
        foreach (var formDto in forms)
        {
            if (metadataDict.TryGetValue(formDto.Id, out var metadata))
            {
                // Counts are always overwritten, zeros included. Dates from details only fill in
                // list dates that ParseJotformDate left at DateTime.MinValue, so a list CreatedAt
                // that parsed keeps precedence over the details value.
                formDto.SubmissionCount = metadata.SubmissionCount;
                formDto.QuestionsCount = metadata.QuestionsCount;
                formDto.NewCount = metadata.NewCount;
                if (metadata.CreatedAt != DateTime.MinValue && formDto.CreatedAt == DateTime.MinValue)
                {
                    formDto.CreatedAt = metadata.CreatedAt;
                }
                if (metadata.UpdatedAt != DateTime.MinValue && formDto.UpdatedAt == DateTime.MinValue)
                {
                    formDto.UpdatedAt = metadata.UpdatedAt;
                }
            }
        }
    }

    /// <summary>
    /// Extracts limit left from HTTP response headers
    /// </summary>
    private int ExtractLimitLeft(HttpResponseMessage response)
    {
        // X-Limit-Remaining is tried before limit-left, and the first value that parses as an int
        // wins: X-Limit-Remaining: abc with limit-left: 950 returns 950. Only response headers are
        // searched, not content headers.
        if (response.Headers.TryGetValues("X-Limit-Remaining", out var limitRemainingValues))
        {
            if (limitRemainingValues.Any() && int.TryParse(limitRemainingValues.First(), out var limitRemaining))
            {
                return limitRemaining;
            }
        }

        if (response.Headers.TryGetValues("limit-left", out var limitLeftValues))
        {
            if (limitLeftValues.Any() && int.TryParse(limitLeftValues.First(), out var limitLeft))
            {
                return limitLeft;
            }
        }

        // -1 marks an unknown quota, the same value GetFormsAsync returns.
        return -1;
    }

    /// <summary>
    /// Syncs forms to the database for a tenant operator
    /// </summary>
    private async Task SyncFormsToDatabaseAsync(
        Guid operatorId,
        List<JotformFormDto> forms,
        CancellationToken cancellationToken)
    {
        // A database failure here is logged and rethrown, so SyncFormsFromApiAsync does not report
        // the API form count after such a failure.
        try
        {
            // Forms are processed one at a time, each with one or two lookups followed by at most
            // one add or update; nothing is batched across forms.
            foreach (var formDto in forms)
            {
                // The first lookup is scoped to both this operator and the external form id.
                var existingForm = await _formRepository.FirstOrDefaultAsync(
                    new GetJotformFormByExternalIdSpecification(operatorId, formDto.Id),
                    cancellationToken);

                if (existingForm != null)
                {
                    // UpdateMetadata receives every synced field except IsTraining and IsForm, so
                    // those keep their stored values.
                    existingForm.UpdateMetadata(
                        formDto.Title,
                        formDto.Status,
                        formDto.Url,
                        formDto.CreatedAt,
                        formDto.UpdatedAt,
                        formDto.LastSubmission,
                        formDto.SubmissionCount,
                        formDto.QuestionsCount,
                        formDto.NewCount);

                    await _formRepository.UpdateAsync(existingForm, cancellationToken);
                }
                else
                {
                    // No row for this operator, so the external id is looked up under any operator
                    // before inserting. If any row already has that id, no second row is inserted.
                    var crossTenantForm = await _formRepository.FirstOrDefaultAsync(
                        new GetJotformFormByExternalIdOnlySpecification(formDto.Id),
                        cancellationToken);

                    // Three outcomes: a row with no operator is claimed, a row of this operator is
                    // updated, and a row of another operator is left untouched with no log entry.
                    if (crossTenantForm != null)
                    {
                        if (crossTenantForm.OperatorId == Guid.Empty)
                        {
                            // UpdateOperatorId runs before UpdateMetadata, so both changes are on
                            // the entity passed to the single UpdateAsync call.
                            crossTenantForm.UpdateOperatorId(operatorId);
                            crossTenantForm.UpdateMetadata(
                                formDto.Title,
                                formDto.Status,
                                formDto.Url,
                                formDto.CreatedAt,
                                formDto.UpdatedAt,
                                formDto.LastSubmission,
                                formDto.SubmissionCount,
                                formDto.QuestionsCount,
                                formDto.NewCount);

                            await _formRepository.UpdateAsync(crossTenantForm, cancellationToken);
                        }
                        else if (crossTenantForm.OperatorId == operatorId)
                        {
                            // Same operator, yet the first lookup missed it; the row is updated in
                            // place.
                            crossTenantForm.UpdateMetadata(
                                formDto.Title,
                                formDto.Status,
                                formDto.Url,
                                formDto.CreatedAt,
                                formDto.UpdatedAt,
                                formDto.LastSubmission,
                                formDto.SubmissionCount,
                                formDto.QuestionsCount,
                                formDto.NewCount);

                            await _formRepository.UpdateAsync(crossTenantForm, cancellationToken);
                        }
                    }
                    else
                    {
                        // Only reached when no row anywhere has this external id.
                        var newForm = new JotformForm(
                            operatorId,
                            formDto.Id,
                            formDto.Title,
                            formDto.Status,
                            formDto.Url,
                            formDto.CreatedAt,
                            formDto.UpdatedAt,
                            formDto.LastSubmission,
                            formDto.SubmissionCount,
                            formDto.QuestionsCount,
                            formDto.NewCount);

                        await _formRepository.AddAsync(newForm, cancellationToken);
                    }
                }
            }

            if (_settings.EnableRequestLogging)
            {
                _logger.LogInformation("Synced {Count} forms to database", forms.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing forms to database");
            throw;
        }
    }

    /// <summary>
    /// Gets the questions count for a specific form
    /// </summary>
    private async Task<int> GetFormQuestionsCountAsync(
        string formId,
        string? apiKey,
        string? baseUrl,
        string? teamId,
        CancellationToken cancellationToken)
    {
        // Never throws for request, status or parsing problems: 404, empty content and every
        // caught exception, caller cancellation included, give 0. FetchFormMetadataInParallelAsync
        // stores that 0 as the question count.
        var endpoint = $"/form/{formId}/questions";

        try
        {
            var requestUri = BuildUri(endpoint, new Dictionary<string, string?>
            {
                ["apiKey"] = apiKey
            }, baseUrl);

            var response = await SendJotformGetAsync(requestUri, teamId, cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Jotform form not found for questions: {FormId}", formId);
                return 0;
            }

            await ValidateResponseAsync(response, endpoint, cancellationToken);

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("Jotform API Response from {Endpoint} (FormId: {FormId}):\n{ResponseJson}", endpoint, formId, jsonContent);
            var jotformResponse = JsonSerializer.Deserialize<JotformQuestionsResponse>(jsonContent, SerializerOptions);

            // default(JsonElement) has ValueKind Undefined, which is what Content holds when the
            // body has no content key.
            if (jotformResponse == null ||
                jotformResponse.Content.ValueKind == JsonValueKind.Undefined ||
                jotformResponse.Content.ValueKind == JsonValueKind.Null)
            {
                _logger.LogWarning("Jotform API returned null/undefined content for questions: {FormId}", formId);
                return 0;
            }

            return CountQuestions(jotformResponse.Content);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex,
                "Network error while fetching questions count for form {FormId}. Using default value 0.",
                formId);
            return 0;
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
        {
            _logger.LogWarning(ex,
                "Timeout while fetching questions count for form {FormId}. Using default value 0.",
                formId);
            return 0;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "Failed to deserialize questions response for form {FormId}. Using default value 0.",
                formId);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Unexpected error while fetching questions count for form {FormId}. Using default value 0.",
                formId);
            return 0;
        }
    }

    /// <summary>
    /// Counts questions from Jotform questions content
    /// </summary>
    private int CountQuestions(JsonElement content)
    {
        try
        {
            // An object counts its properties, so {"1":{...},"2":{...}} counts 2, and an array
            // counts its length. A string is parsed again as JSON and counted the same way, so
            // "[1,2,3]" counts 3. Numbers, booleans and null count 0.
            return content.ValueKind == JsonValueKind.Object
                ? content.EnumerateObject().Count()
                : content.ValueKind == JsonValueKind.Array
                    ? content.GetArrayLength()
                    : content.ValueKind == JsonValueKind.String
                        ? CountQuestionsFromString(content.GetString())
                        : 0;
        }
        catch (Exception ex)
        {
            // Also guards the recursion through CountQuestionsFromString; any exception while
            // counting gives 0.
            _logger.LogWarning(ex, "Failed to count questions from Jotform content. Returning 0.");
            return 0;
        }
    }

    /// <summary>
    /// Attempts to count questions from a string content
    /// </summary>
    private int CountQuestionsFromString(string? maybeJson)
    {
        if (string.IsNullOrWhiteSpace(maybeJson))
        {
            return 0;
        }

        try
        {
            // The count is taken before the using disposes the document, so no element outlives
            // it. A string that is itself a JSON string is unwrapped again by the recursive call,
            // and invalid JSON lands in the catch and gives 0.
            using var doc = JsonDocument.Parse(maybeJson);
            return CountQuestions(doc.RootElement);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Parses a date string from Jotform API (UNIX timestamp or ISO-8601 format)
    /// </summary>
    private DateTime ParseJotformDate(string? dateString)
    {
        // DateTime.MinValue marks a missing or unparsable date; FetchFormMetadataInParallelAsync
        // relies on it to decide which dates to fill in.
        if (string.IsNullOrEmpty(dateString))
        {
            return DateTime.MinValue;
        }

        // Handle UNIX timestamp (seconds since epoch)
        if (long.TryParse(dateString, out var unixTimestamp))
        {
            // Any string that parses as a long is read as seconds since the Unix epoch, so "86400"
            // becomes one day after it. Values outside the range DateTimeOffset supports make
            // FromUnixTimeSeconds throw ArgumentOutOfRangeException, which this method does not
            // catch.
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
        }

        // Handle ISO-8601 format
        if (DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dateTime))
        {
            // AssumeUniversal with AdjustToUniversal yields a Utc-kind value, so ToUniversalTime
            // leaves it unchanged; the text is read as UTC, not local time.
            return dateTime.ToUniversalTime();
        }

        // Try general parsing as fallback
        if (DateTime.TryParse(dateString,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsedDate))
        {
            // Fallback for any other format the invariant culture accepts, read as UTC in the same
            // way.
            return parsedDate.ToUniversalTime();
        }

        _logger.LogWarning("Failed to parse Jotform date string: {DateString}. Returning DateTime.MinValue.", dateString);
        return DateTime.MinValue;
    }

    /// <summary>
    /// Parses a nullable date string from Jotform API
    /// </summary>
    private DateTime? ParseJotformDateNullable(string? dateString)
    {
        // Same three parsing steps and UTC handling as ParseJotformDate, but empty or unparsable
        // input gives null instead of DateTime.MinValue. It is used only for LastSubmission.
        if (string.IsNullOrEmpty(dateString))
        {
            return null;
        }

        if (long.TryParse(dateString, out var unixTimestamp))
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
        }

        if (DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dateTime))
        {
            return dateTime.ToUniversalTime();
        }

        if (DateTime.TryParse(dateString,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsedDate))
        {
            return parsedDate.ToUniversalTime();
        }

        _logger.LogWarning("Failed to parse Jotform date string: {DateString}. Returning null.", dateString);
        return null;
    }

    /// <summary>
    /// Sends a GET request to Jotform API with retry logic
    /// </summary>
    private async Task<HttpResponseMessage> SendJotformGetAsync(
        Uri requestUri,
        string? teamId,
        CancellationToken cancellationToken)
    {
        // The lambda builds a new HttpRequestMessage on each attempt because HttpClient will not
        // send the same message twice. The request is disposed once SendAsync returns, and the
        // response is returned to the caller.
        return await _retryPolicy.ExecuteAsync(async () =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            
            if (!string.IsNullOrWhiteSpace(teamId))
            {
                // Added only when teamId is non-blank, after trimming; TryAddWithoutValidation
                // skips the header-value format checks.
                request.Headers.TryAddWithoutValidation("jf-team-id", teamId.Trim());
            }

            return await _httpClient.SendAsync(request, cancellationToken);
        });
    }

    /// <summary>
    /// Builds a URI with query parameters, supporting dynamic base URL
    /// </summary>
    private Uri BuildUri(string relativePath, IReadOnlyDictionary<string, string?> query, string? baseUrl = null)
    {
        // A non-blank baseUrl overrides the client's BaseAddress for this call only. Either way
        // the base ends with a single slash and the path's leading slash is trimmed, so base plus
        // /form/7 joins with exactly one separator.
        var effectiveBaseUrl = !string.IsNullOrWhiteSpace(baseUrl) 
            ? baseUrl.TrimEnd('/') + "/" 
            : _httpClient.BaseAddress!.ToString();
        
        var baseUri = new Uri(effectiveBaseUrl + relativePath.TrimStart('/'));
        // Query replaces any query already on the base. Each key and value goes through
        // Uri.EscapeDataString, which throws ArgumentNullException on null, so every value must be
        // non-null; an empty dictionary gives an empty query.
        var uriBuilder = new UriBuilder(baseUri)
        {
            Query = string.Join("&", query.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value!)}"))
        };
        return uriBuilder.Uri;
    }
}
