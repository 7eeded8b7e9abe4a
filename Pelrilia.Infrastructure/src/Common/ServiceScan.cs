using Microsoft.Extensions.DependencyInjection;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Common;

internal static class ServiceScan
{
    /// <summary>
    /// Registers every class of the application and infrastructure assemblies that implements ITransientService or
    /// IScopedService (itself or through its interfaces) under each of its own interfaces, or
    /// under its class when it has none.
    /// </summary>
    internal static IServiceCollection AddServices(this IServiceCollection services)
    {
        var types = new[] { typeof(ITransientService).Assembly, typeof(ServiceScan).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
            .ToList();

        foreach (var (marker, lifetime) in new[] { (typeof(ITransientService), ServiceLifetime.Transient), (typeof(IScopedService), ServiceLifetime.Scoped) })
        {
            foreach (var type in types.Where(marker.IsAssignableFrom))
            {
                var serviceTypes = type.GetInterfaces()
                    .Where(i => i != typeof(ITransientService) && i != typeof(IScopedService)
                        && i.Namespace?.StartsWith("Pelrilia", StringComparison.Ordinal) == true)
                    .DefaultIfEmpty(type);
                foreach (var serviceType in serviceTypes)
                {
                    services.Add(new ServiceDescriptor(serviceType, type, lifetime));
                }
            }
        }

        return services;
    }
}
