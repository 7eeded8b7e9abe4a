/*
 * Builds document source adapters for three providers, chosen by a case-insensitive provider
 * string. DocumentSourceAdapterFactory turns a stored DocumentIntegration into a full adapter,
 * passing the encryption service, the loggers and the HTTP client factory to it, and the bound
 * settings as well for SharePoint and Google Drive. DocumentSourceValidationFactory instead takes
 * raw form fields, maps them into a new settings object for that provider, builds the provider
 * client on a named HttpClient and wraps it in a validation adapter. The validation adapters
 * answer ValidateConnectionAsync with one call through the client and turn any exception into a
 * failure result. Their listing and sync methods return empty results, and download returns a
 * faulted task.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Infrastructure.Integrations.DocumentSources.ClickHelp;
using Pelrilia.Infrastructure.Integrations.DocumentSources.GoogleDrive;
using Pelrilia.Infrastructure.Integrations.DocumentSources.SharePoint;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources;

/// <summary>
/// Factory for creating document source adapters based on provider type.
/// </summary>
public class DocumentSourceAdapterFactory : IDocumentSourceAdapterFactory, ITransientService
{
    /// <summary>
    /// Passed unchanged into each adapter constructor.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Used twice per adapter: once to create the typed logger that is passed in, and once handed
    /// over whole.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Passed to each adapter together with the integration.
    /// </summary>
    private readonly ICredentialEncryptionService _encryptionService;
    /// <summary>
    /// Read once from IOptions in the constructor. Only the SharePoint and Google Drive adapters
    /// receive these settings; ClickHelp takes none.
    /// </summary>
    private readonly GoogleDriveSettings _googleDrive;
    private readonly SharePointSettings _sharePoint;
    
    /// <summary>
    /// The Google Drive and SharePoint settings give only the service addresses
    /// (DocumentSources:GoogleDrive and DocumentSources:SharePoint).
    /// </summary>
    public DocumentSourceAdapterFactory(
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory,
        ICredentialEncryptionService encryptionService,
        IOptions<GoogleDriveSettings> googleDrive,
        IOptions<SharePointSettings> sharePoint)
    {
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        _encryptionService = encryptionService;
        _googleDrive = googleDrive.Value;
        _sharePoint = sharePoint.Value;
    }
    
    /// <summary>
    /// Picks the adapter type from integration.Provider and returns a new instance on each call;
    /// nothing is cached.
    /// </summary>
    public IDocumentSourceAdapter CreateAdapter(DocumentIntegration integration)
    {
        // Lower-casing makes the match case-insensitive, so "SharePoint" and "SHAREPOINT" both
        // select the SharePoint adapter, and Google Drive accepts three spellings. A null Provider
        // throws NullReferenceException here. Any other unmatched value throws ArgumentException
        // naming the integration parameter.
        return integration.Provider.ToLowerInvariant() switch
        {
            "clickhelp" => new ClickHelpAdapter(
                integration,
                _encryptionService,
                _loggerFactory.CreateLogger<ClickHelpAdapter>(),
                _httpClientFactory,
                _loggerFactory),
            "sharepoint" => new SharePointAdapter(
                integration,
                _encryptionService,
                _loggerFactory.CreateLogger<SharePointAdapter>(),
                _httpClientFactory,
                _loggerFactory,
                _sharePoint),
            "googledrive" or "google-drive" or "google_drive" => new GoogleDriveAdapter(
                integration,
                _encryptionService,
                _loggerFactory.CreateLogger<GoogleDriveAdapter>(),
                _httpClientFactory,
                _loggerFactory,
                _googleDrive),
            _ => throw new ArgumentException($"Unknown provider: {integration.Provider}", nameof(integration))
        };
    }
}

/// <summary>
/// Factory that creates SharePoint/ClickHelp/Google Drive clients from plain credentials
/// (not from a DocumentIntegration entity) for connection validation during setup.
/// </summary>
public class DocumentSourceValidationFactory : IDocumentSourceValidationFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Used only to copy the service addresses (ApiBaseUrl/TokenUri, GraphBaseUrl/AuthorityHost)
    /// into the per-call settings; credentials never come from configuration here.
    /// </summary>
    private readonly GoogleDriveSettings _googleDrive;
    private readonly SharePointSettings _sharePoint;

    public DocumentSourceValidationFactory(
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory,
        IOptions<GoogleDriveSettings> googleDrive,
        IOptions<SharePointSettings> sharePoint)
    {
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        _googleDrive = googleDrive.Value;
        _sharePoint = sharePoint.Value;
    }

    /// <summary>
    /// The four credential strings mean different things for each provider; the private Create
    /// methods below show how baseUrl, username, password and apiKey are mapped.
    /// </summary>
    public IDocumentSourceAdapter CreateValidationAdapter(string provider, string baseUrl, string username, string password, string? apiKey = null)
    {
        // Uses the same case-insensitive matching and provider spellings as CreateAdapter. A null
        // provider throws NullReferenceException before any match.
        return provider.ToLowerInvariant() switch
        {
            "clickhelp" => CreateClickHelpValidationAdapter(baseUrl, username, password, apiKey),
            "sharepoint" => CreateSharePointValidationAdapter(baseUrl, username, password, apiKey),
            "googledrive" or "google-drive" or "google_drive" => CreateGoogleDriveValidationAdapter(baseUrl, username, password, apiKey),
            _ => throw new ArgumentException($"Unknown provider: {provider}", nameof(provider))
        };
    }

    private IDocumentSourceAdapter CreateClickHelpValidationAdapter(string baseUrl, string username, string password, string? apiKey)
    {
        // Username is used when it has non-whitespace text; otherwise the password field becomes
        // the login. Example: username "  " and password " abc " give the login "abc".
        var loginPart = !string.IsNullOrWhiteSpace(username)
            ? username.Trim()
            : password?.Trim() ?? string.Empty;

        // Reached when both fields are blank, for example username null and password "".
        if (string.IsNullOrWhiteSpace(loginPart))
            throw new ArgumentException("ClickHelp account login (email) is required (provide in Username or Password field). The value cannot be null, empty, or whitespace-only.");

        // A missing API key is rejected before any HttpClient or client object is created.
        var apiKeyPart = apiKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(apiKeyPart))
            throw new ArgumentException("ClickHelp API key is required. The value cannot be null, empty, or whitespace-only.");

        // No project is set. Timeout and retry values are fixed at 30 seconds and 3 retries rather
        // than read from configuration.
        var settings = new ClickHelpSettings
        {
            BaseUrl = baseUrl,
            Login = loginPart,
            ApiKey = apiKeyPart,
            ProjectId = null,
            TimeoutSeconds = 30,
            MaxRetries = 3
        };

        // The name must match the client registered as "ClickHelp" in Startup, which applies the
        // 30-second HttpClient timeout.
        var httpClient = _httpClientFactory.CreateClient("ClickHelp");
        var client = new ClickHelpClient(httpClient, settings, _loggerFactory.CreateLogger<ClickHelpClient>());
        
        // Logs under the ClickHelpAdapter category, the same category the full adapter's logger is
        // created with.
        return new ClickHelpValidationAdapter(
            client,
            _loggerFactory.CreateLogger<ClickHelpAdapter>());
    }
    
    /// <summary>
    /// Maps the generic fields onto app credentials: baseUrl becomes the site id, username the
    /// tenant id, apiKey the client id and password the client secret.
    /// </summary>
    private IDocumentSourceAdapter CreateSharePointValidationAdapter(string baseUrl, string username, string password, string? apiKey)
    {
        // Only a null apiKey throws; an empty string is accepted as the client id. GraphBaseUrl
        // and AuthorityHost come from configuration, and every other value comes from the caller.
        var settings = new SharePointSettings
        {
            SiteId = baseUrl,
            TenantId = username,
            ClientId = apiKey ?? throw new ArgumentException("Client ID (API Key) is required for SharePoint"),
            ClientSecret = password,
            TimeoutSeconds = 30,
            MaxRetries = 3,
            GraphBaseUrl = _sharePoint.GraphBaseUrl,
            AuthorityHost = _sharePoint.AuthorityHost
        };
        
        // Uses the "SharePoint" named client from Startup.
        var httpClient = _httpClientFactory.CreateClient("SharePoint");
        var client = new SharePointClient(httpClient, settings, _loggerFactory.CreateLogger<SharePointClient>());
        
        // Logs under the SharePointAdapter category, shared with the full adapter.
        return new SharePointValidationAdapter(
            client,
            _loggerFactory.CreateLogger<SharePointAdapter>());
    }
    
    /// <summary>
    /// Maps username to the service account email, password to the private key and apiKey to the
    /// folder id; baseUrl is not used.
    /// </summary>
    private IDocumentSourceAdapter CreateGoogleDriveValidationAdapter(string baseUrl, string username, string password, string? apiKey)
    {
        // FolderId may be null because apiKey is optional. No field is checked here, so blank
        // values reach the client unchanged.
        var settings = new GoogleDriveSettings
        {
            ServiceAccountEmail = username,
            PrivateKey = password,
            FolderId = apiKey,
            TimeoutSeconds = 30,
            MaxRetries = 3,
            ApiBaseUrl = _googleDrive.ApiBaseUrl,
            TokenUri = _googleDrive.TokenUri
        };
        
        // Uses the "GoogleDrive" named client from Startup.
        var httpClient = _httpClientFactory.CreateClient("GoogleDrive");
        var client = new GoogleDriveClient(httpClient, settings, _loggerFactory.CreateLogger<GoogleDriveClient>());
        
        return new GoogleDriveValidationAdapter(
            client,
            _loggerFactory.CreateLogger<GoogleDriveAdapter>());
    }
}

/// <summary>
/// Lightweight ClickHelp adapter used only for validation during setup.
/// </summary>
public class ClickHelpValidationAdapter : IDocumentSourceAdapter
{
    /// <summary>
    /// Client built by DocumentSourceValidationFactory with the caller's credentials; the adapter
    /// holds no other state.
    /// </summary>
    private readonly ClickHelpClient _client;
    private readonly ILogger<ClickHelpAdapter> _logger;
    
    /// <summary>
    /// The casing differs from the factory keys ("ClickHelp" vs "clickhelp"), and the lower-casing
    /// switch accepts it either way.
    /// </summary>
    public string ProviderName => "ClickHelp";
    
    public ClickHelpValidationAdapter(ClickHelpClient client, ILogger<ClickHelpAdapter> logger)
    {
        _client = client;
        _logger = logger;
    }
    
    /// <summary>
    /// Validation adapters expose no documents: listing returns a new empty list on every call.
    /// </summary>
    public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(string operatorId, CancellationToken cancellationToken = default)
    {
        return new List<DocumentMetadata>();
    }
    
    public Task<Stream> DownloadDocumentAsync(string documentId, CancellationToken cancellationToken = default)
    {
        // Returns a faulted task instead of throwing, so the NotImplementedException surfaces only
        // when the caller awaits the result.
        return Task.FromException<Stream>(new NotImplementedException("Download not supported in validation mode"));
    }
    
    /// <summary>
    /// Reports no changes. All three collections are empty but not null, so callers can iterate
    /// them directly.
    /// </summary>
    public async Task<SyncResult> CheckForUpdatesAsync(string operatorId, DateTime lastSync, CancellationToken cancellationToken = default)
    {
        return new SyncResult
        {
            NewDocuments = new List<DocumentMetadata>(),
            UpdatedDocuments = new List<DocumentMetadata>(),
            DeletedDocumentIds = new List<string>()
        };
    }
    
    /// <summary>
    /// The only member of this class that reaches the remote service.
    /// </summary>
    public async Task<ConnectionValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Success means the call completed without throwing; any value it returns is not
            // inspected.
            await _client.TestConnectionAsync(cancellationToken);
            return ConnectionValidationResult.Success();
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into a failure that
            // carries its message and the code CONNECTION_FAILED, so this method does not throw.
            _logger.LogError(ex, "ClickHelp connection validation failed");
            return ConnectionValidationResult.Failure("Connection failed: " + ex.Message, "CONNECTION_FAILED");
        }
    }
}

/// <summary>
/// Lightweight SharePoint adapter used only for validation during setup.
/// </summary>
public class SharePointValidationAdapter : IDocumentSourceAdapter
{
    /// <summary>
    /// Has the same shape as ClickHelpValidationAdapter; only the connection check differs.
    /// </summary>
    private readonly SharePointClient _client;
    private readonly ILogger<SharePointAdapter> _logger;
    
    public string ProviderName => "SharePoint";
    
    public SharePointValidationAdapter(SharePointClient client, ILogger<SharePointAdapter> logger)
    {
        _client = client;
        _logger = logger;
    }
    
    public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(string operatorId, CancellationToken cancellationToken = default)
    {
        return new List<DocumentMetadata>();
    }
    
    public Task<Stream> DownloadDocumentAsync(string documentId, CancellationToken cancellationToken = default)
    {
        return Task.FromException<Stream>(new NotImplementedException("Download not supported in validation mode"));
    }
    
    public async Task<SyncResult> CheckForUpdatesAsync(string operatorId, DateTime lastSync, CancellationToken cancellationToken = default)
    {
        return new SyncResult
        {
            NewDocuments = new List<DocumentMetadata>(),
            UpdatedDocuments = new List<DocumentMetadata>(),
            DeletedDocumentIds = new List<string>()
        };
    }
    
    public async Task<ConnectionValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The client reports a bool here. False gives a fixed failure message, while an
            // exception gives its own message; both use the code CONNECTION_FAILED.
            return await _client.TestConnectionAsync(cancellationToken)
                ? ConnectionValidationResult.Success()
                : ConnectionValidationResult.Failure("Failed to connect to SharePoint", "CONNECTION_FAILED");
        }
        catch (Exception ex)
        {
            // Cancellation and all other exceptions are caught as well, so no error propagates to
            // the caller.
            _logger.LogError(ex, "SharePoint connection validation failed");
            return ConnectionValidationResult.Failure("Connection failed: " + ex.Message, "CONNECTION_FAILED");
        }
    }
}

/// <summary>
/// Lightweight Google Drive adapter used only for validation during setup.
/// </summary>
public class GoogleDriveValidationAdapter : IDocumentSourceAdapter
{
    /// <summary>
    /// Has the same shape as the other validation adapters, but the check is a file listing rather
    /// than a dedicated test call.
    /// </summary>
    private readonly GoogleDriveClient _client;
    private readonly ILogger<GoogleDriveAdapter> _logger;
    
    public string ProviderName => "GoogleDrive";
    
    public GoogleDriveValidationAdapter(GoogleDriveClient client, ILogger<GoogleDriveAdapter> logger)
    {
        _client = client;
        _logger = logger;
    }
    
    public async Task<List<DocumentMetadata>> GetAvailableDocumentsAsync(string operatorId, CancellationToken cancellationToken = default)
    {
        return new List<DocumentMetadata>();
    }
    
    public Task<Stream> DownloadDocumentAsync(string documentId, CancellationToken cancellationToken = default)
    {
        return Task.FromException<Stream>(new NotImplementedException("Download not supported in validation mode"));
    }
    
    public async Task<SyncResult> CheckForUpdatesAsync(string operatorId, DateTime lastSync, CancellationToken cancellationToken = default)
    {
        return new SyncResult
        {
            NewDocuments = new List<DocumentMetadata>(),
            UpdatedDocuments = new List<DocumentMetadata>(),
            DeletedDocumentIds = new List<string>()
        };
    }
    
    public async Task<ConnectionValidationResult> ValidateConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // For validation, we just list without filters to check if the connection works
            await _client.GetFilesAsync(null, null, cancellationToken);
            // The returned files are discarded; reaching this line means the check passed.
            return ConnectionValidationResult.Success();
        }
        catch (Exception ex)
        {
            // As in the other adapters, any exception becomes a failure result with the code
            // CONNECTION_FAILED.
            _logger.LogError(ex, "Google Drive connection validation failed");
            return ConnectionValidationResult.Failure("Connection failed: " + ex.Message, "CONNECTION_FAILED");
        }
    }
}
