/*
 * Registers the document source configuration, the named HTTP clients and both factories with
 * dependency injection. The SharePoint and Google Drive service addresses are bound from
 * configuration, and the three client names must match the strings the factories pass to
 * CreateClient.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Infrastructure.Integrations.DocumentSources.GoogleDrive;
using Pelrilia.Infrastructure.Integrations.DocumentSources.SharePoint;

namespace Pelrilia.Infrastructure.Integrations.DocumentSources;

internal static class Startup
{
    internal static IServiceCollection AddDocumentSourceAdapters(this IServiceCollection services, IConfiguration config)
    {
        services.Configure<GoogleDriveSettings>(config.GetSection("DocumentSources:GoogleDrive"));
        services.Configure<SharePointSettings>(config.GetSection("DocumentSources:SharePoint"));

        // Register HttpClientFactory for document source adapters
        services.AddHttpClient("ClickHelp", client =>
        {
            // Each named client gets a 30-second timeout; the validation settings set their own
            // TimeoutSeconds separately.
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        
        services.AddHttpClient("SharePoint", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        
        services.AddHttpClient("GoogleDrive", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        
        // Register the adapter factory and validation factory
        services.AddTransient<IDocumentSourceAdapterFactory, DocumentSourceAdapterFactory>();
        // Both factories are transient, so each resolution gets a new instance.
        services.AddTransient<IDocumentSourceValidationFactory, DocumentSourceValidationFactory>();
        
        return services;
    }
}
