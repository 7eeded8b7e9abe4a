using System.ComponentModel.DataAnnotations;

namespace Pelrilia.Infrastructure.Persistence;

/// <summary>
/// Represents the settings used for configuring the database connection.
/// </summary>
public class DatabaseSettings
{
    public string DBProvider { get; set; } = null!;
    public string ConnectionString { get; set; } = null!;
    
    /// <summary>
    /// In seconds; for example, the default 30 allows a command to run for half a minute before
    /// timing out.
    /// </summary>
    public int CommandTimeout { get; set; } = 30; // Default to 30 seconds
    
    // Retry policy settings
    /// <summary>
    /// Gets or sets the maximum number of retry attempts for database operations
    /// </summary>
    public int MaxRetryCount { get; set; } = 3;
    
    /// <summary>
    /// Gets or sets the maximum delay in seconds between retry attempts
    /// </summary>
    public int MaxRetryDelay { get; set; } = 30;
    
    /// <summary>
    /// Gets or sets whether to use split queries for navigation properties
    /// </summary>
    public int QuerySplittingBehavior { get; set; } = (int)Microsoft.EntityFrameworkCore.QuerySplittingBehavior.SplitQuery;
    
    public bool EnableDetailedErrors { get; set; }
    
    public bool EnableSensitiveDataLogging { get; set; }
}
