/*
 * Checks whether a connection string can actually open a connection for PostgreSQL, SQL Server or
 * MySQL. TryValidateAsync picks the provider from its argument or the configured default, and
 * CreateConnection builds the matching provider connection. The connection is opened and closed
 * inside a Polly policy that retries database errors with growing delays. Anything that still
 * fails is logged and returned as false instead of thrown.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Npgsql;
using Polly;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Infrastructure.Persistence.ConnectionString;
internal class ConnectionStringValidator : IConnectionStringValidator
{
    private readonly DatabaseSettings _dbSettings;
    private readonly ILogger<ConnectionStringValidator> _logger;
    /// <summary>
    /// Built once in the constructor and shared by every call. Only DbException is retried: with 3
    /// retries and 2^attempt seconds, the waits are 2, 4 and 8 s, so a bad string is tried four
    /// times over about 14 s before returning false.
    /// </summary>
    private readonly Polly.IAsyncPolicy<bool> _retryPolicy;

    public ConnectionStringValidator(
        IOptions<DatabaseSettings> dbSettings,
        ILogger<ConnectionStringValidator> logger)
    {
        _dbSettings = dbSettings.Value;
        _logger = logger;

        // Create retry policy with exponential backoff
        _retryPolicy = Policy<bool>
            .Handle<DbException>()
            .WaitAndRetryAsync(
                retryCount: 3,
                sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    _logger.LogWarning(
                        "Failed to validate connection string on attempt {RetryCount}. Waiting {TimeSpan} before next retry.",
                        retryCount,
                        timeSpan);
                });
    }

    public async Task<bool> TryValidateAsync(string connectionString, string? dbProvider = null,
        CancellationToken cancellationToken = default)
    {
        // Use provided dbProvider or fall back to settings
        var providerToUse = string.IsNullOrWhiteSpace(dbProvider) ? _dbSettings.DBProvider : dbProvider;
        
        _logger.LogInformation("Validating connection string for provider: {Provider}", providerToUse);

        try
        {
            return await _retryPolicy.ExecuteAsync(async ct =>
            {
                // An unknown provider throws ArgumentException here. It is not a DbException, so
                // it is not retried, and the outer catch returns false at once.
                DbConnection connection = CreateConnection(providerToUse, connectionString);
                try
                {
                    await connection.OpenAsync(ct);
                    // Properly close the connection before disposing
                    await connection.CloseAsync();
                    _logger.LogInformation("Successfully validated connection string");
                    return true;
                }
                finally
                {
                    // Runs on success and on failure, so each attempt disposes its own connection
                    // before the next one is created.
                    connection.Dispose();
                }
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection string validation failed after retries");
            // Cancellation is caught here as well, so a cancelled check also returns false.
            return false;
        }
    }

    private static DbConnection CreateConnection(string dbProvider, string connectionString) =>
        dbProvider?.ToLowerInvariant() switch
        {
            "postgresql" => new NpgsqlConnection(connectionString),
            "mssql" => new SqlConnection(connectionString),
            "mysql" => new MySqlConnection(connectionString),
            _ => throw new ArgumentException($"Unsupported database provider: {dbProvider}")
        };
} 
