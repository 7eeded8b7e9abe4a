using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Integrations.Jotform;

internal static class Startup
{
    /// <summary>
    /// Registers a typed HttpClient for JotformService and resolves IJotformService through it,
    /// with a scoped lifetime.
    /// </summary>
    internal static IServiceCollection AddJotformIntegration(
        this IServiceCollection services,
        IConfiguration config)
    {
        // HTTP Client for Jotform service
        services.AddHttpClient<JotformService>((serviceProvider, client) =>
        {
        });
        
        // Register Jotform service as scoped
        services.AddScoped<IJotformService>(sp => sp.GetRequiredService<JotformService>());
        
        return services;
    }
}
