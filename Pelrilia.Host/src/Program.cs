/*
 * Startup script for the web host. It binds settings, optionally binds to the PORT variable,
 * configures Serilog and registers the validation filter for all controllers. When modular docs
 * are enabled, it adds module conventions. After building the app, it initializes databases,
 * applies infrastructure middleware, schedules document and Jotform sync jobs, maps endpoints and
 * runs. Fatal exceptions are logged and the log is flushed on exit.
 * ModuleApiExplorerGroupConvention gives each controller an API Explorer group, based on the
 * namespace segment that follows ".Controllers.".
 */
using Serilog;
using Microsoft.Extensions.Configuration;
using Pelrilia.Infrastructure.Auth;
using Pelrilia.Host.Configurations;
using Pelrilia.Infrastructure;
using Pelrilia.Infrastructure.BackgroundJobs;
using Pelrilia.Infrastructure.Common;
using Pelrilia.Application;
using Pelrilia.Infrastructure.OpenApi;
using Pelrilia.Host.Validation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

// The logger is set up before the builder exists, so failures during boot can still be logged.
StaticLogger.EnsureInitialized();
Log.Information("Server Booting Up...");
try
{
    var builder = WebApplication.CreateBuilder(args);
    builder.AddConfigurations();

    var securitySettings = new SecuritySettings();
    builder.Configuration.GetSection("SecuritySettings").Bind(securitySettings);

    var port = Environment.GetEnvironmentVariable("PORT");
    if (!string.IsNullOrWhiteSpace(port))
    {
        var urls = $"http://0.0.0.0:{port}";
        builder.WebHost.UseKestrel().UseUrls(urls);
    }

    builder.Host.UseSerilog((_, config) => 
    { 
        // Logs always go to the console, plus any sinks defined in configuration.
        config.WriteTo.Console().ReadFrom.Configuration(builder.Configuration); 
    });

    var moduleSettings = builder.Configuration.GetSection("ModuleSettings").Get<ModuleSettings>();
    

    builder.Services.AddScoped<FluentValidationAsyncActionFilter>();

    builder.Services.AddControllers(options =>
    {
        options.Filters.Add<FluentValidationAsyncActionFilter>();
        // Missing settings, or EnableModularDocs turned off, or an empty module list all skip both
        // conventions. The null-forgiving operator holds because the first check already needs
        // moduleSettings to be non-null.
        if ((moduleSettings?.EnableModularDocs ?? false) && moduleSettings!.Modules.Count > 0)
        {
            options.Conventions.Add(new ModuleApiExplorerGroupConvention(moduleSettings));
            options.Conventions.Add(new ModuleRouteConvention(moduleSettings));
        }
    });

    builder.Services.AddInfrastructure(builder.Configuration);
    builder.Services.AddApplication();
    var app = builder.Build();

    // Databases are initialized before middleware and background jobs are configured.
    await app.Services.InitializeDatabasesAsync();

    app.UseInfrastructure(builder.Configuration);
    
    // Initialize document sync background jobs
    await DocumentSyncJobSetup.ConfigureDocumentSyncJobsAsync(app.Services);
    // The sync jobs are set up from the built app's service provider, so they run after Build.
    JotformSyncJobSetup.ConfigureJotformSyncJobs(app.Services);
    
    app.MapEndpoints();

    // Run blocks until the host shuts down.
    app.Run();
}
catch (Exception ex) when (!ex.GetType().Name.Equals("StopTheHostException", StringComparison.Ordinal))
{
    // The catch skips any exception whose type is named StopTheHostException, matched by name
    // only.
    StaticLogger.EnsureInitialized();
    Log.Fatal(ex, "Unhandled exception");
}
finally
{
    StaticLogger.EnsureInitialized();
    Log.Information("Server Shutting down...");
    // CloseAndFlush writes buffered log events before the process exits.
    Log.CloseAndFlush();
}
/// <summary>
/// Assigns controllers to API Explorer groups using the configured module names. A namespace
/// segment matches either directly, ignoring case, or through a fixed alias table.
/// </summary>
internal sealed class ModuleApiExplorerGroupConvention : IApplicationModelConvention
    {
        /// <summary>
        /// Maps a module name, ignoring case, to its spelling as configured.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> moduleNames;

        public ModuleApiExplorerGroupConvention(ModuleSettings moduleSettings)
        {
            // Modules with blank names are dropped. Grouping ignores case, so "Users" and "users"
            // collide.
            var moduleGroups = moduleSettings.Modules
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var duplicates = moduleGroups.Where(g => g.Count() > 1).ToList();
            // A duplicate name throws here, which aborts startup through the top-level catch.
            if (duplicates.Any())
            {
                var dupNames = string.Join(", ", duplicates.Select(d => d.Key));
                throw new InvalidOperationException($"Duplicate module names found (case-insensitive): {dupNames}");
            }

            moduleNames = moduleGroups.ToDictionary(
                g => g.Key,
                g => g.First().Name,
                StringComparer.OrdinalIgnoreCase);
        }

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                // A group name that is already set is left unchanged.
                if (!string.IsNullOrWhiteSpace(controller.ApiExplorer?.GroupName))
                {
                    continue;
                }

                var moduleFromNamespace = GetModuleNameFromNamespace(controller.ControllerType.Namespace);
                if (moduleFromNamespace is not null)
                {
                    var groupName = ResolveGroupName(moduleFromNamespace, controller.ControllerType.Name);
                    if (groupName is not null)
                    {
                        (controller.ApiExplorer ??= new ApiExplorerModel()).GroupName = groupName;
                    }
                }
            }
        }

        private string? ResolveGroupName(string moduleFromNamespace, string controllerTypeName)
        {
            // A direct match wins. Otherwise aliases apply: Identity maps to "Auth" for
            // TokensController and to "Users" otherwise. Contacts and OperatorLinks map to
            // "Directory", and MultiTenancy maps to "System". If the target module is not
            // configured, the result is null and no group is set.
            if (moduleNames.TryGetValue(moduleFromNamespace, out var mapped))
            {
                return mapped;
            }

            return moduleFromNamespace.ToUpperInvariant() switch
            {
                "IDENTITY" => controllerTypeName.ToUpperInvariant() == "TOKENSCONTROLLER"
                    ? (moduleNames.TryGetValue("Auth", out var auth) ? auth : null)
                    : (moduleNames.TryGetValue("Users", out var users) ? users : null),
                "CONTACTS" => moduleNames.TryGetValue("Directory", out var dir) ? dir : null,
                "OPERATORLINKS" => moduleNames.TryGetValue("Directory", out var dir2) ? dir2 : null,
                "MULTITENANCY" => moduleNames.TryGetValue("System", out var sys) ? sys : null,
                _ => null,
            };
        }

        internal static string? GetModuleNameFromNamespace(string? controllerNamespace)
        {
            if (string.IsNullOrWhiteSpace(controllerNamespace))
            {
                return null;
            }

            // The case-sensitive marker finds the first ".Controllers."; for
            // "X.Controllers.Contacts.V1" the result is "Contacts". A namespace that ends in
            // ".Controllers" has no marker and returns null.
            var controllersMarkerIndex = controllerNamespace.IndexOf(".Controllers.", StringComparison.Ordinal);
            if (controllersMarkerIndex < 0)
            {
                return null;
            }

            var postControllers = controllerNamespace[(controllersMarkerIndex + ".Controllers.".Length)..];
            return postControllers.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
    }
