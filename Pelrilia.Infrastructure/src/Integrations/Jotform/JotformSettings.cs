using Microsoft.Extensions.Configuration;

namespace Pelrilia.Infrastructure.Integrations.Jotform;

/// <summary>
/// Bound options for the Jotform integration. Each initializer is the default used when
/// configuration leaves that key out, for example a 30-second timeout and 3 retries.
/// </summary>
public class JotformSettings
{
    /// <summary>
    /// Flag to indicate whether Jotform is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Jotform API base URL.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.jotform.com";
    
    /// <summary>
    /// Request timeout.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    
    /// <summary>
    /// Max retry attempts.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
    
    /// <summary>
    /// Max concurrent requests.
    /// </summary>
    public int MaxConcurrentRequests { get; set; } = 10;
    
    /// <summary>
    /// Enable request/response logging.
    /// </summary>
    public bool EnableRequestLogging { get; set; } = false;
}
