/*
 * Registers the infrastructure services and builds the request pipeline. AddInfrastructure binds
 * the settings sections and wires persistence, identity, JWT authentication, permission-based
 * authorization, API versioning, the OpenAPI document and the Hangfire job server, which stores
 * its data in PostgreSQL. UseInfrastructure then orders the middleware so that each step sees the
 * user and tenant set up by the steps before it. InitializeDatabasesAsync runs the database
 * initializer inside its own scope, and MapEndpoints makes every controller require authorization
 * unless the controller opts out.
 */
using System.Security.Claims;
using System.Text;
using Asp.Versioning;
using Finbuckle.MultiTenant.Abstractions;
using Hangfire;
using Hangfire.PostgreSql;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using NSwag;
using NSwag.Generation.Processors.Security;
using Pelrilia.Application.BackgroundJobs;
using Pelrilia.Application.Common.Caching;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Infrastructure.Auth;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.BackgroundJobs;
using Pelrilia.Infrastructure.Caching;
using Pelrilia.Infrastructure.Common;
using Pelrilia.Infrastructure.FileStorage;
using Pelrilia.Infrastructure.Identity;
using Pelrilia.Infrastructure.Integrations.DocumentSources;
using Pelrilia.Infrastructure.Integrations.Jotform;
using Pelrilia.Infrastructure.Mailing;
using Pelrilia.Infrastructure.Multitenancy;
using Pelrilia.Infrastructure.OpenApi;
using Pelrilia.Infrastructure.Persistence;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Infrastructure.Persistence.Initialization;
using Pelrilia.Infrastructure.Persistence.Repository;
using Pelrilia.Infrastructure.PushNotifications;

namespace Pelrilia.Infrastructure;

public static class Startup
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        services.Configure<DatabaseSettings>(config.GetSection(nameof(DatabaseSettings)));
        services.Configure<MultitenancySettings>(config.GetSection(nameof(MultitenancySettings)));
        services.Configure<SecuritySettings>(config.GetSection(nameof(SecuritySettings)));
        services.Configure<SyncSettings>(config.GetSection(nameof(SyncSettings)));
        services.Configure<SyncLogCleanupSettings>(config.GetSection(nameof(SyncLogCleanupSettings)));
        services.Configure<MailSettings>(config.GetSection(nameof(MailSettings)));
        // The database settings are read eagerly here as well as bound, because the DbContext
        // options and Hangfire's fallback connection string both need concrete values at
        // registration time rather than through IOptions.
        var databaseSettings = config.GetSection(nameof(DatabaseSettings)).Get<DatabaseSettings>()!;

        services.AddHttpContextAccessor();
        services.AddLocalization();
        services.AddMemoryCache();
        services.AddHttpClient();
        // MVC would otherwise treat every non-nullable reference property as implicitly
        // [Required]. With this switched off, a missing string does not produce an automatic 400,
        // and any such check has to come from the application's own validation.
        services.Configure<MvcOptions>(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
        services.AddMediatR(c => c.RegisterServicesFromAssembly(typeof(Startup).Assembly));

        services.AddDbContext<ApplicationDbContext>(o => o.UseDatabase(databaseSettings));
        // Both repository interfaces map to the same open generic class but are registered
        // separately. Within one scope they are two different instances, and both use the scoped
        // ApplicationDbContext.
        services.AddScoped(typeof(IRepository<>), typeof(ApplicationDbRepository<>));
        services.AddScoped(typeof(IReadRepository<>), typeof(ApplicationDbRepository<>));
        services.AddTransient<IDatabaseInitializer, DatabaseInitializer>();
        services.AddTransient<ApplicationDbSeeder>();

        services.AddScoped<IBackgroundJobTenantSetter, BackgroundJobTenantSetter>();
        services.AddScoped<ITenantInfo, CurrentTenant>();
        services.AddScoped<TenantMiddleware>();
        // CurrentUser is registered once, and the two interfaces forward to it. This way the
        // middleware that initializes the user and the services that read it share one instance
        // per request. A separate AddScoped for each interface would leave the readers holding an
        // empty user.
        services.AddScoped<CurrentUser>();
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
        services.AddScoped<ICurrentUserInitializer>(sp => sp.GetRequiredService<CurrentUser>());
        services.AddScoped<CurrentUserMiddleware>();
        services.AddScoped<ExceptionMiddleware>();
        services.AddSingleton<ICacheService, LocalCacheService>();
        services.AddServices();
        services.AddDocumentSourceAdapters(config);
        services.AddTransient<SyncLogCleanupJob>();
        services.AddTransient<FcmPushNotificationService>();
        services.AddJotformIntegration(config);

        services.AddIdentity<ApplicationUser, ApplicationRole>(o =>
            {
                // The only password rule is a minimum length of 6, so "aaaaaa" is accepted.
                // Several users may share one email address.
                o.Password.RequiredLength = 6;
                o.Password.RequireDigit = false;
                o.Password.RequireLowercase = false;
                o.Password.RequireNonAlphanumeric = false;
                o.Password.RequireUppercase = false;
                o.User.RequireUniqueEmail = false;
            })
            .AddEntityFrameworkStores<ApplicationDbContext>()
            .AddUserManager<LaneUserManager>()
            .AddDefaultTokenProviders();

        // The key is checked at startup, so a missing SecuritySettings:JwtSettings:Key stops the
        // host here instead of failing on the first token validation.
        var jwtKey = config.GetSection($"{nameof(SecuritySettings)}:{nameof(JwtSettings)}").Get<JwtSettings>()?.Key;
        if (string.IsNullOrEmpty(jwtKey))
        {
            throw new InvalidOperationException("SecuritySettings:JwtSettings:Key is not set.");
        }

        services.AddAuthentication(o =>
            {
                o.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                o.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(o =>
            {
                // Claim names from the token are kept as issued rather than being remapped. Role
                // and name lookups therefore only work if tokens carry claims under the
                // ClaimTypes.Role and ClaimTypes.Name URIs.
                o.MapInboundClaims = false;
                // The signing key is the UTF-8 bytes of the configured string. Issuer and audience
                // are not checked. With ClockSkew set to zero, a token is rejected as soon as its
                // expiry passes, instead of getting the default five-minute grace.
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    RoleClaimType = ClaimTypes.Role,
                    NameClaimType = ClaimTypes.Name,
                    ClockSkew = TimeSpan.Zero
                };
            });
        services.AddAuthorization();
        // The policy provider builds policies by name on demand, and the scoped handler evaluates
        // them once per request.
        services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();

        services.AddApiVersioning(o =>
            {
                o.DefaultApiVersion = new ApiVersion(1, 0);
                // A request that names no version is served as version 1.0.
                o.AssumeDefaultVersionWhenUnspecified = true;
            })
            .AddMvc();

        services.AddOpenApiDocument(document =>
        {
            document.Title = "Pelrilia API";
            document.OperationProcessors.Add(new TenantIdHeaderProcessor());
            document.AddSecurity(JwtBearerDefaults.AuthenticationScheme, new OpenApiSecurityScheme
            {
                Type = OpenApiSecuritySchemeType.Http,
                Scheme = JwtBearerDefaults.AuthenticationScheme,
                BearerFormat = "JWT"
            });
            // The processor attaches the bearer scheme only to operations that actually require
            // authorization, so anonymous endpoints show no lock in the UI.
            document.OperationProcessors.Add(new AspNetCoreOperationSecurityScopeProcessor(JwtBearerDefaults.AuthenticationScheme));
            document.PostProcess = d => d.ConfigureForTimeSpan();
        });

        // Hangfire uses HangfireSettings:Storage:ConnectionString when it is set. When it is not
        // set, the job tables go into the application's own database through
        // DatabaseSettings.ConnectionString.
        services.AddHangfire(c => c
            .UseSimpleAssemblyNameTypeSerializer()
            .UseRecommendedSerializerSettings()
            .UsePostgreSqlStorage(o => o.UseNpgsqlConnection(config["HangfireSettings:Storage:ConnectionString"] ?? databaseSettings.ConnectionString))
            .UseFilter(new PerformContextFilter()));
        // The PerformContext comes from PerformContextFilter.Current at the moment a scope
        // resolves it, not at registration.
        services.AddScoped(_ => PerformContextFilter.Current.Value!);
        services.AddHangfireServer(o =>
        {
            // The defaults are 5 workers and a 15-second schedule poll. For example, a setting of
            // 60 means delayed jobs can start up to a minute late.
            o.WorkerCount = config.GetValue("HangfireSettings:Server:WorkerCount", 5);
            o.SchedulePollingInterval = TimeSpan.FromSeconds(config.GetValue("HangfireSettings:Server:SchedulePollingIntervalSeconds", 15));
        });

        return services;
    }

    /// <summary>
    /// The provider name is compared case-insensitively, so "PostgreSQL" matches. A null or any
    /// other value throws when the DbContext options are first built. The integer
    /// QuerySplittingBehavior is cast to EF Core's enum, where 0 is SingleQuery and 1 is
    /// SplitQuery.
    /// </summary>
    private static DbContextOptionsBuilder UseDatabase(this DbContextOptionsBuilder builder, DatabaseSettings settings) =>
        settings.DBProvider?.ToLowerInvariant() switch
        {
            "postgresql" => builder.UseNpgsql(settings.ConnectionString, e => e
                .CommandTimeout(settings.CommandTimeout)
                .UseQuerySplittingBehavior((QuerySplittingBehavior)settings.QuerySplittingBehavior)),
            _ => throw new InvalidOperationException($"DB Provider {settings.DBProvider} is not supported.")
        };

    public static async Task InitializeDatabasesAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // The initializer is resolved inside a scope, so the scoped DbContext it depends on is
        // created and disposed with that scope rather than living on the root provider.
        using var scope = services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IDatabaseInitializer>().InitializeDatabasesAsync(cancellationToken);
    }

    /// <summary>
    /// Also resolves Hangfire's storage, which makes it JobStorage.Current for the recurring-job
    /// setup that follows.
    /// </summary>
    public static IApplicationBuilder UseInfrastructure(this IApplicationBuilder app, IConfiguration config)
    {
        app.ApplicationServices.GetRequiredService<JobStorage>();
        // ExceptionMiddleware comes first so it catches failures from every later step.
        // Authentication must run before CurrentUserMiddleware so the principal exists when the
        // user is initialized. Tenant resolution also runs ahead of UseAuthorization so that
        // permission checks see both the user and the tenant.
        return app
            .UseMiddleware<ExceptionMiddleware>()
            .UseFileStorage(config)
            .UseRouting()
            .UseAuthentication()
            .UseMiddleware<CurrentUserMiddleware>()
            .UseMiddleware<TenantMiddleware>()
            .UseAuthorization()
            .UseOpenApi()
            .UseSwaggerUi();
    }

    public static IEndpointRouteBuilder MapEndpoints(this IEndpointRouteBuilder builder)
    {
        // Every controller requires an authenticated user by default. Only endpoints marked to
        // allow anonymous access escape this.
        builder.MapControllers().RequireAuthorization();
        return builder;
    }
}
