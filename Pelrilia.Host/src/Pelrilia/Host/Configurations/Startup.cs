/*
 * Layers the application's JSON configuration files onto the builder's configuration in a fixed
 * order and ends with environment variables, so later sources override keys from earlier ones.
 * Each area has a base file under Configurations, followed by a file named for the current
 * environment that replaces base values. Every file is registered with reload on change.
 */
namespace Pelrilia.Host.Configurations;

internal static class Startup
{
    internal static WebApplicationBuilder AddConfigurations(this WebApplicationBuilder builder)
    {
        // EnvironmentName picks the overlay files; in Development, database.Development.json is
        // read after database.json and wins on any shared key.
        var env = builder.Environment;

        // The second argument marks a file optional: base files passed false must exist or startup
        // fails, while the modules, multitenancy and syncLogCleanup base files and every
        // environment overlay may be absent.
        builder.Configuration
            .AddJsonFile("appsettings.json", false, true)
            .AddJsonFile($"appsettings.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/logger.json", false, true)
            .AddJsonFile($"Configurations/logger.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/hangfire.json", false, true)
            .AddJsonFile($"Configurations/hangfire.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/cache.json", false, true)
            .AddJsonFile($"Configurations/cache.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/cors.json", false, true)
            .AddJsonFile($"Configurations/cors.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/database.json", false, true)
            .AddJsonFile($"Configurations/database.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/filestorage.json", false, true)
            .AddJsonFile($"Configurations/filestorage.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/mail.json", false, true)
            .AddJsonFile($"Configurations/mail.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/middleware.json", false, true)
            .AddJsonFile($"Configurations/middleware.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/security.json", false, true)
            .AddJsonFile($"Configurations/security.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/openapi.json", false, true)
            .AddJsonFile($"Configurations/openapi.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/modules.json", true, true)
            .AddJsonFile($"Configurations/modules.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/signalr.json", false, true)
            .AddJsonFile($"Configurations/signalr.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/securityheaders.json", false, true)
            .AddJsonFile($"Configurations/securityheaders.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/multitenancy.json", true, true)
            .AddJsonFile($"Configurations/multitenancy.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/domain.json", false, true)
            .AddJsonFile($"Configurations/domain.{env.EnvironmentName}.json", true, true)
            .AddJsonFile("Configurations/syncLogCleanup.json", true, true)
            .AddJsonFile($"Configurations/syncLogCleanup.{env.EnvironmentName}.json", true, true)
            .AddEnvironmentVariables();

        // Environment variables, added last, override every file, and the same builder is returned
        // so calls can be chained.
        return builder;
    }
}
