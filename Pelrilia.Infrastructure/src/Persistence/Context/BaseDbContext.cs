using System.Data;
using System.Linq.Expressions;
using Pelrilia.Application.Common.Events;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Infrastructure.Auditing;
using Pelrilia.Infrastructure.Common.Extensions;
using Pelrilia.Infrastructure.Identity;
using Pelrilia.Infrastructure.Multitenancy;
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.EntityFrameworkCore;
using Finbuckle.MultiTenant.EntityFrameworkCore.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pelrilia.Infrastructure.Persistence.Context;

/// <summary>
/// Base context for the tenant-aware data layer. SaveChangesAsync stamps tenant and user fields,
/// turns deletes of ISoftDelete entities into updates, writes audit trails and publishes domain
/// events after the data is saved.
/// </summary>
public abstract class BaseDbContext : IdentityDbContext<ApplicationUser, ApplicationRole, string,
    IdentityUserClaim<string>, IdentityUserRole<string>,
    IdentityUserLogin<string>, ApplicationRoleClaim, IdentityUserToken<string>>, IMultiTenantDbContext
{
    protected readonly ICurrentUser _currentUser;
    private readonly ISerializerService _serializer;
    private readonly DatabaseSettings _dbSettings;
    private readonly IEventPublisher _events;
    private readonly MultitenancySettings _multitenancySettings;
    private readonly ITenantInfo? _currentTenant;
    private readonly IBackgroundJobTenantSetter? _jobTenantSetter;
    private readonly ILogger<BaseDbContext>? _logger;

    protected BaseDbContext(
        ITenantInfo currentTenant,
        DbContextOptions options,
        ICurrentUser currentUser,
        ISerializerService serializer,
        IOptions<DatabaseSettings> dbSettings,
        IEventPublisher events,
        IOptions<MultitenancySettings> multitenancySettings,
        ILogger<BaseDbContext>? logger = null,
        IBackgroundJobTenantSetter? jobTenantSetter = null)
        : base(options)
    {
        _currentUser = currentUser;
        _serializer = serializer;
        _dbSettings = dbSettings.Value;
        _events = events;
        _multitenancySettings = multitenancySettings.Value;
        _currentTenant = currentTenant;
        _jobTenantSetter = jobTenantSetter;
        _logger = logger;

        // With automatic detection off, SaveChangesAsync must call DetectChanges itself.
        // NoTracking means queried entities must be attached before their changes are saved.
        ChangeTracker.AutoDetectChangesEnabled = false;
        ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
    }

    public IDbConnection Connection => Database.GetDbConnection();
    
    public DbSet<Trail> AuditTrails => Set<Trail>();

    // IMultiTenantDbContext requires these properties:
    public ITenantInfo? TenantInfo => _currentTenant;
    /// <summary>
    /// Saving an entity whose tenant differs from the current tenant throws instead of being
    /// silently corrected.
    /// </summary>
    public TenantMismatchMode TenantMismatchMode => TenantMismatchMode.Throw;
    /// <summary>
    /// Multi-tenant entities with no tenant set get the current tenant filled in when
    /// EnforceMultiTenant runs.
    /// </summary>
    public TenantNotSetMode TenantNotSetMode => TenantNotSetMode.Overwrite;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // This fluent API sets a basic filter for all entities which implement the ISoftDelete interface
        modelBuilder.AppendGlobalQueryFilter<ISoftDelete>(s => s.DeletedOn == null);

        base.OnModelCreating(modelBuilder);

        // Multi-tenant EF Core query filter:
        // Finbuckle will automatically append filters like:
        // WHERE TenantId = @__TenantInfo_Id (parameterized to prevent SQL injection)
        modelBuilder.ConfigureMultiTenant();

        // Scans the assembly of the concrete derived context (GetType()), so configurations such
        // as AuditTrailConfig apply only when they live in that assembly.
        modelBuilder.ApplyConfigurationsFromAssembly(GetType().Assembly);

        // Configure multi-tenant entities to use TenantId as the discriminator
        ConfigureMultiTenantEntities(modelBuilder);
    }

    /// <summary>
    /// Maps a public TenantId property, matched case-insensitively, to the column "TenantId". For
    /// example, a property named "tenantId" is stored in column TenantId.
    /// </summary>
    private void ConfigureMultiTenantEntities(ModelBuilder modelBuilder)
    {
        // Find all entities that implement ITenantEntity
        var multiTenantEntityTypes = modelBuilder.Model.GetEntityTypes()
            .Where(t => typeof(ITenantEntity).IsAssignableFrom(t.ClrType))
            .ToList();

        foreach (var entityType in multiTenantEntityTypes)
        {
            var entityBuilder = modelBuilder.Entity(entityType.ClrType);

            // Check if the entity already has a TenantId property defined
            // If it does, we should rename it to "TenantId" to avoid shadow property conflicts
            // and ensure proper discriminator handling
            var existingTenantIdProperty = entityType.ClrType.GetProperty("TenantId",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.IgnoreCase);

            if (existingTenantIdProperty != null)
            {
                // Property already exists with some name, rename it to "TenantId" for discriminator support
                // This avoids the "shadow property" error
                entityBuilder.Property<string>(existingTenantIdProperty.Name)
                    .HasColumnName("TenantId");
            }
        }
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Ignored so that applying migrations does not fail when the model differs from the last
        // migration snapshot.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        
        optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);

        if (_dbSettings.EnableSensitiveDataLogging) optionsBuilder.EnableSensitiveDataLogging();
        if (_dbSettings.EnableDetailedErrors) optionsBuilder.EnableDetailedErrors();
    }

    /// <summary>
    /// Order matters. Detect changes, then enforce and fill the tenant, then stamp and audit (which
    /// turns soft deletes into updates), then capture events, save, write deferred trails, and
    /// publish. The returned count covers only the first save.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Ensure ChangeTracker is up to date before checking for domain events
        // This is critical when AutoDetectChangesEnabled = false to ensure navigation properties
        // and domain events are properly detected before entities are saved
        ChangeTracker.DetectChanges();
        
        // Runs only here, after DetectChanges, so newly added entities are included. Trail rows
        // added later in this method are not covered by it.
        this.EnforceMultiTenant();
        
        // Auto-populate TenantId for added and modified entities
        PopulateTenantIdForNewEntities();

        var userId = _currentUser.GetUserId();
        var auditEntries = HandleAuditingBeforeSaveChanges(userId);

        // Capture domain events from entities BEFORE saving changes
        // This ensures we capture domain events before they might be cleared or before ChangeTracker state changes
        var domainEventsToPublish = GetDomainEventsBeforeSave();

        var result = await base.SaveChangesAsync(cancellationToken);

        // A second database round trip, used only for trails whose key values were
        // store-generated.
        await HandleAuditingAfterSaveChangesAsync(auditEntries, cancellationToken);

        // Publish domain events AFTER saving changes
        await PublishDomainEventsAsync(domainEventsToPublish);

        return result;
    }

    /// <summary>
    /// Captures domain events from all entities in the ChangeTracker before SaveChanges
    /// This ensures we capture events before they might be cleared or before ChangeTracker state changes
    /// </summary>
    private List<DomainEvent> GetDomainEventsBeforeSave()
    {
        // Looks at every tracked IEntity in any state, Unchanged included. Clearing the events
        // stops a later SaveChangesAsync on the same context from capturing them again.
        var allDomainEvents = new List<DomainEvent>();
        var entityCount = 0;
        
        // Iterate through all entities in the ChangeTracker
        // We need to check ALL tracked entities, not just modified/added ones,
        // because domain events might be added to entities loaded from the database
        foreach (var entry in ChangeTracker.Entries<IEntity>())
        {
            var entity = entry.Entity;
            if (entity.DomainEvents.Count > 0)
            {
                _logger?.LogDebug(
                    "Capturing {EventCount} domain events from entity {EntityType} before SaveChanges",
                    entity.DomainEvents.Count,
                    entity.GetType().Name);
                
                // Add all domain events to our collection
                allDomainEvents.AddRange(entity.DomainEvents);
                entityCount++;
                
                // Clear the domain events from the entity (EF Core pattern)
                entity.DomainEvents.Clear();
            }
        }
        
        if (allDomainEvents.Count > 0)
        {
            _logger?.LogInformation(
                "Captured {EventCount} domain events from {EntityCount} entities before SaveChanges",
                allDomainEvents.Count,
                entityCount);
        }
        else
        {
            _logger?.LogDebug(
                "No domain events found in ChangeTracker before SaveChanges");
        }
        
        return allDomainEvents;
    }
    
    /// <summary>
    /// Publishes domain events after they've been captured (if any)
    /// </summary>
    private async Task PublishDomainEventsAsync(List<DomainEvent> domainEvents)
    {
        if (domainEvents.Count == 0)
        {
            return;
        }

        _logger?.LogInformation(
            "Publishing {EventCount} domain events after SaveChanges",
            domainEvents.Count);

        // Publishes one event at a time, in capture order. If one publish throws, the rest are
        // skipped and the data stays saved.
        foreach (var domainEvent in domainEvents)
        {
            var eventType = domainEvent.GetType();
            _logger?.LogDebug(
                "Publishing domain event {EventType}",
                eventType.Name);
            await _events.PublishAsync(domainEvent);
        }
    }

    private void PopulateTenantIdForNewEntities()
    {
        // Use tenant ID from worker-set context (worker-owned path), otherwise HTTP context
        var currentTenantId = _jobTenantSetter?.GetCurrentTenantId() ?? _currentTenant?.Id;
        var tenantIdToUse = !string.IsNullOrEmpty(currentTenantId) 
            ? currentTenantId 
            : _multitenancySettings.DefaultTenantId ?? "root";
        
        // An existing tenant value is never overwritten; only null or empty values are filled, for
        // Modified entries as well as Added ones.
        foreach (var entry in ChangeTracker.Entries())
        {
            // Check for both Added and Modified entries
            if (entry.State == EntityState.Added || entry.State == EntityState.Modified)
            {
                // Check if entity implements ITenantEntity
                if (entry.Entity is ITenantEntity tenantEntity && string.IsNullOrEmpty(tenantEntity.TenantId))
                {
                    // Update property so HasQueryFilter and audit see non-null TenantId
                    tenantEntity.TenantId = tenantIdToUse;
                }
                
                // Also check for the property in metadata (for TPH discriminator) and set directly
                var tenantIdProperty = entry.Metadata.FindProperty("TenantId");
                // Also covers a TenantId shadow property that has no CLR property behind it.
                if (tenantIdProperty != null)
                {
                    var currentValue = entry.Property(tenantIdProperty.Name).CurrentValue as string;
                    if (string.IsNullOrEmpty(currentValue))
                    {
                        entry.Property(tenantIdProperty.Name).CurrentValue = tenantIdToUse;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns only the trails that must wait for store-generated values. All other trails are
    /// added to the context before the main save.
    /// </summary>
    private List<AuditTrail> HandleAuditingBeforeSaveChanges(Guid userId)
    {
        var utcNow = DateTime.UtcNow;
        // Unlike PopulateTenantIdForNewEntities, only null falls through here, so an empty tenant
        // id is used as-is.
        var tenantIdToUse = _jobTenantSetter?.GetCurrentTenantId() ?? _currentTenant?.Id ?? _multitenancySettings.DefaultTenantId ?? "root";
        
        // Snapshot taken with ToList because entry.State is changed inside the loop.
        foreach (var entry in ChangeTracker.Entries<IAuditableEntity>().ToList())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedBy = userId;
                    entry.Entity.LastModifiedBy = userId;
                    break;
                case EntityState.Modified:
                    entry.Property(e => e.LastModifiedOn).CurrentValue = utcNow;
                    entry.Property(e => e.LastModifiedBy).CurrentValue = userId;
                    break;
                case EntityState.Deleted:
                    if (entry.Entity is ISoftDelete s)
                    {
                        s.DeletedBy = userId;
                        s.DeletedOn = utcNow;
                        // The row is updated rather than deleted. Deleted entities that are not
                        // ISoftDelete stay Deleted and are physically removed.
                        entry.State = EntityState.Modified;
                    }
                    break;
            }
        }

        // Queried again after the conversion, so soft-deleted entities show up here as Modified.
        var trailEntries = ChangeTracker.Entries<IAuditableEntity>()
            .Where(e => e.State is EntityState.Added or EntityState.Deleted
                or EntityState.Modified)
            .ToList();
        
        // Cache table names to avoid repeated lookups
        var tableNameCache = new Dictionary<Type, string>();
        
        var auditTrails = new List<AuditTrail>();
        foreach (var entry in trailEntries)
        {
            var entityType = entry.Entity.GetType();
            if (!tableNameCache.TryGetValue(entityType, out var tableName))
            {
                // Uses the CLR type name, not the mapped table name.
                tableName = entityType.Name;
                tableNameCache[entityType] = tableName;
            }
            
            var auditTrail = new AuditTrail(entry, _serializer)
            {
                TableName = tableName,
                UserId = userId
            };
            
            var isSoftDelete = entry.Entity is ISoftDelete
                && entry.Property(nameof(ISoftDelete.DeletedOn)).OriginalValue == null
                && entry.Property(nameof(ISoftDelete.DeletedOn)).CurrentValue != null;
            foreach (var property in entry.Properties)
            {
                // Temporary values, such as keys the database has yet to generate, are only known
                // after the save.
                if (property.IsTemporary)
                {
                    auditTrail.TemporaryProperties.Add(property);
                    continue;
                }

                var propertyName = property.Metadata.Name;

                if (property.Metadata.IsPrimaryKey())
                {
                    auditTrail.KeyValues[propertyName] = property.CurrentValue;
                }
                else
                {
                    switch (entry.State)
                    {
                        case EntityState.Added:
                            auditTrail.TrailType = TrailType.Create;
                            auditTrail.NewValues[propertyName] = property.CurrentValue;
                            break;

                        case EntityState.Deleted:
                            auditTrail.TrailType = TrailType.Delete;
                            auditTrail.OldValues[propertyName] = property.OriginalValue;
                            break;

                        case EntityState.Modified:
                            if (property.IsModified)
                            {
                                var originalValue = property.OriginalValue;
                                var currentValue = property.CurrentValue;

                                // Soft-delete special case:
                                // A soft delete arrives as EntityState.Modified with a property going
                                // from null to a value (such as DeletedOn). Treat that field-level transition
                                // as a Delete trail, and avoid emitting an Update trail for the same change.
                                if (isSoftDelete && originalValue == null && currentValue != null)
                                {
                                    auditTrail.ChangedColumns.Add(propertyName);
                                    auditTrail.TrailType = TrailType.Delete;
                                    auditTrail.OldValues[propertyName] = originalValue;
                                    auditTrail.NewValues[propertyName] = currentValue;
                                    break;
                                }

                                // object.Equals compares boxed values by value, so a property
                                // marked modified but set to the same value adds nothing.
                                if (!Equals(originalValue, currentValue))
                                {
                                    auditTrail.ChangedColumns.Add(propertyName);
                                    auditTrail.TrailType = TrailType.Update;
                                    auditTrail.OldValues[propertyName] = originalValue;
                                    auditTrail.NewValues[propertyName] = currentValue;
                                }
                            }
                            break;
                    }
                }
            }

            auditTrails.Add(auditTrail);
        }
        
        // Pre-allocate audit list with expected capacity
        var auditEntries = new List<AuditTrail>(auditTrails.Count);
        var trailTemporaryEntries = new List<AuditTrail>();
        
        foreach (var auditEntry in auditTrails)
        {
            if (auditEntry.HasTemporaryProperties)
            {
                trailTemporaryEntries.Add(auditEntry);
            }
            else
            {
                auditEntries.Add(auditEntry);
            }
        }

        // Trails are added after EnforceMultiTenant has run, so their TenantId has to be filled
        // here.
        var trailProps = Model.FindEntityType(typeof(Trail))?.FindProperty("TenantId");
        foreach (var auditEntry in auditEntries)
        {
            var trail = auditEntry.ToAuditTrail();
            AuditTrails.Add(trail);
            
            if (trailProps != null)
            {
                var trailTenantProp = Entry(trail).Property(trailProps.Name);
                if (string.IsNullOrEmpty(trailTenantProp.CurrentValue as string))
                {
                    trailTenantProp.CurrentValue = tenantIdToUse;
                }
            }
        }

        return trailTemporaryEntries;
    }

    /// <summary>
    /// Runs after the main save, once temporary values hold their real store values. Only non-key
    /// temporary properties go into NewValues.
    /// </summary>
    private async Task HandleAuditingAfterSaveChangesAsync(List<AuditTrail> trailEntries, CancellationToken cancellationToken = default)
    {
        // Skips the extra save when no trail was deferred.
        if (trailEntries == null || trailEntries.Count == 0)
        {
            return;
        }

        var tenantIdToUse = _jobTenantSetter?.GetCurrentTenantId() ?? _currentTenant?.Id ?? _multitenancySettings.DefaultTenantId ?? "root";

        var trailProps = Model.FindEntityType(typeof(Trail))?.FindProperty("TenantId");

        foreach (var auditEntry in trailEntries)
        {
            var tempProps = auditEntry.TemporaryProperties;
            for (int i = 0; i < tempProps.Count; i++)
            {
                var prop = tempProps[i];
                var propertyName = prop.Metadata.Name;

                if (prop.Metadata.IsPrimaryKey())
                {
                    auditEntry.KeyValues[propertyName] = prop.CurrentValue;
                }
                else
                {
                    auditEntry.NewValues[propertyName] = prop.CurrentValue;
                }
            }
            var trail = auditEntry.ToAuditTrail();
            AuditTrails.Add(trail);
            
            if (trailProps != null)
            {
                var trailTenantProp = Entry(trail).Property(trailProps.Name);
                if (string.IsNullOrEmpty(trailTenantProp.CurrentValue as string))
                {
                    trailTenantProp.CurrentValue = tenantIdToUse;
                }
            }
        }

        // Calls the base implementation, so this save bypasses stamping, tenant enforcement,
        // auditing and event capture. That is why the tenant is set by hand above.
        await base.SaveChangesAsync(cancellationToken);
    }
}
