/*
 * Entity Framework Core context for the application's data: it forwards every constructor
 * dependency to BaseDbContext and exposes one DbSet property per entity type. Those properties are
 * grouped by area, such as operators, occurrences, document sync and integrations. When the model
 * is built, the base class configures it first, and then every table is placed under one default
 * schema.
 */
using Finbuckle.MultiTenant.Abstractions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Domain.Schema;
using Pelrilia.Infrastructure.Persistence.Configuration;
using Pelrilia.Application.Common.Events;
using Pelrilia.Infrastructure.Multitenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Context;

public class ApplicationDbContext : BaseDbContext
{
    /// <summary>
    /// Every argument is passed unchanged to BaseDbContext. The logger and the background-job
    /// tenant setter default to null, so callers can leave them out.
    /// </summary>
    public ApplicationDbContext(ITenantInfo currentTenant, DbContextOptions options, ICurrentUser currentUser, ISerializerService serializer, IOptions<DatabaseSettings> dbSettings, IEventPublisher events, IOptions<MultitenancySettings> multitenancySettings, ILogger<BaseDbContext>? logger = null, IBackgroundJobTenantSetter? jobTenantSetter = null)
        : base(currentTenant, options, currentUser, serializer, dbSettings, events, multitenancySettings, logger, jobTenantSetter)
    {
    }

    /// <summary>
    /// Each property is expression-bodied and calls Set&lt;T&gt;() on every access instead of
    /// holding a field. EF Core still finds getter-only DbSet properties when it discovers the
    /// model's entity types.
    /// </summary>
    public DbSet<SubscriptionPlan> SubscriptionPlans => Set<SubscriptionPlan>();
    /// <summary>
    /// The property names do not match their types: Organizations holds Operator rows and
    /// OrganizationFeatures holds OperatorFeature rows. Search by the entity type, not the property
    /// name.
    /// </summary>
    public DbSet<Operator> Organizations => Set<Operator>();
    public DbSet<OperatorFeature> OrganizationFeatures => Set<OperatorFeature>();

    public DbSet<Translation> Translations => Set<Translation>();

    public DbSet<UserMobileDeviceInfo> MobileUserDevices => Set<UserMobileDeviceInfo>();

    public DbSet<OperatorContact> Contacts => Set<OperatorContact>();

    public DbSet<OperatorLink> OperatorLinks => Set<OperatorLink>();

    public DbSet<EmergencyContent> EmergencyContents => Set<EmergencyContent>();

    public DbSet<TrainingBulletin> TrainingBulletins => Set<TrainingBulletin>();
    public DbSet<TrainingUserStatus> TrainingUserStatuses => Set<TrainingUserStatus>();

    public DbSet<OperatorEmailSetting> OperatorEmailSettings => Set<OperatorEmailSetting>();

    public DbSet<Notification> Notifications => Set<Notification>();

    public DbSet<OccurrenceCategory> OccurrenceCategories => Set<OccurrenceCategory>();
    /// <summary>
    /// The occurrence sets cover occurrences, their files, categories, report types, the mappings
    /// between them, and report sequences.
    /// </summary>
    public DbSet<Occurrence> Occurrences => Set<Occurrence>();
    public DbSet<OccurrenceFile> OccurrenceFiles => Set<OccurrenceFile>();
    public DbSet<OccurrenceReportType> OccurrenceReportTypes => Set<OccurrenceReportType>();
    public DbSet<OccurrenceCategoryMapping> OccurrenceCategoryMappings => Set<OccurrenceCategoryMapping>();
    public DbSet<OccurrenceReportTypeMapping> OccurrenceReportTypeMappings => Set<OccurrenceReportTypeMapping>();
    public DbSet<OccurrenceReportSequence> OccurrenceReportSequences => Set<OccurrenceReportSequence>();

    // Publication Categories
    public DbSet<PublicationCategory> PublicationCategories => Set<PublicationCategory>();

    // Document Access Control
    public DbSet<RoleDocumentAccess> RoleDocumentAccesses => Set<RoleDocumentAccess>();

    public DbSet<Bulletin> Bulletins => Set<Bulletin>();

    // Document Sync
    public DbSet<DocumentIntegration>       DocumentIntegrations       => Set<DocumentIntegration>();
    public DbSet<DocumentIntegrationFolder> DocumentIntegrationFolders => Set<DocumentIntegrationFolder>();
    public DbSet<SyncedDocument>            SyncedDocuments            => Set<SyncedDocument>();
    public DbSet<DocumentSyncLog>           DocumentSyncLogs           => Set<DocumentSyncLog>();
    public DbSet<SyncCheckpoint>            SyncCheckpoints            => Set<SyncCheckpoint>();
    public DbSet<UserDocumentStatus>        UserDocumentStatuses       => Set<UserDocumentStatus>();
    public DbSet<DeviceSyncState>           DeviceSyncStates           => Set<DeviceSyncState>();

    // Jotform Integration
    public DbSet<JotformForm> JotformForms => Set<JotformForm>();
    public DbSet<JotformIntegration> JotformIntegrations => Set<JotformIntegration>();

    // Push Notifications
    public DbSet<PushNotificationIntegration> PushNotificationIntegrations => Set<PushNotificationIntegration>();

    // Login History
    public DbSet<LoginHistory> LoginHistories => Set<LoginHistory>();

    /// <summary>
    /// The base call comes first so that its model configuration is kept.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // The default schema applies to each mapped table that was not given its own schema
        // elsewhere in the configuration.
        modelBuilder.HasDefaultSchema(SchemaNames.Pelrilia);
    }
}
