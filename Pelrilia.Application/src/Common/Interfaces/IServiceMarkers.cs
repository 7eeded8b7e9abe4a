namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Implementations of an interface that derives from this marker are registered as transient by
/// the infrastructure's service scan.
/// </summary>
public interface ITransientService
{
}

/// <summary>
/// Implementations of an interface that derives from this marker are registered as scoped.
/// </summary>
public interface IScopedService
{
}

public interface ISerializerService : ITransientService
{
    string Serialize<T>(T obj);

    T Deserialize<T>(string text);
}

/// <summary>
/// Injected into DocumentSyncService, which calls none of its members.
/// </summary>
public interface ITransactionManager : IScopedService
{
}

/// <summary>
/// Keeps two syncs of one integration from running at the same time.
/// </summary>
public interface ISyncLockService : ITransientService
{
    Task<IAsyncDisposable?> TryAcquireAsync(Guid integrationId, CancellationToken cancellationToken = default);
}

/// <summary>
/// One recurring sync job per document integration.
/// </summary>
public interface IRecurringJobScheduler : ITransientService
{
    void ScheduleSyncJob(Guid integrationId, string tenantId, int intervalMinutes);

    void UnscheduleSyncJob(Guid integrationId);
}

public interface IUserDocumentAccessService
{
    /// <summary>True when the current user may see every document of his operator.</summary>
    Task<bool> HasUnrestrictedDocumentAccessAsync(CancellationToken cancellationToken = default);

    /// <summary>The documents the current user's roles may see; null when access is unrestricted.</summary>
    Task<HashSet<Guid>?> GetAllowedDocumentIdsAsync(CancellationToken cancellationToken = default);
}

public class OperatorDefaultRoleInfo
{
    public string RoleId { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public class PushNotificationResult
{
    public bool Success { get; set; }
    public string? MessageId { get; set; }
    public string? ErrorMessage { get; set; }
    public string PushToken { get; set; } = string.Empty;
    public string? Platform { get; set; }
}

/// <summary>
/// What to store and push when an entity is created. The delegates get the entity as object.
/// </summary>
public class EntityNotificationConfig
{
    public string Title { get; set; } = string.Empty;
    public string BodyTemplate { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    public Func<object, Dictionary<string, string>>? BuildData { get; set; }
    public Func<object, string?>? GetImageUrl { get; set; }
    public Func<object, string?>? GetActionUrl { get; set; }
    public Func<object, bool>? ShouldNotify { get; set; }
}
