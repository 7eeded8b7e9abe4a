/*
 * Registers the application layer's services: a scoped dashboard query service, plus public
 * FluentValidation validators and MediatR handlers found by scanning this same assembly.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Requests.Dashboard;

namespace Pelrilia.Application;

public static class Startup
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        var assembly = Assembly.GetExecutingAssembly();

        services.AddScoped<IDashboardQueryService, DashboardQueryService>();

        // Internal validator classes are skipped, so a validator must be public to be registered.
        _ = services.AddValidatorsFromAssembly(assembly, includeInternalTypes: false);

        _ = services.AddMediatR(x =>
            x.RegisterServicesFromAssembly(assembly));

        return services;
    }
}
