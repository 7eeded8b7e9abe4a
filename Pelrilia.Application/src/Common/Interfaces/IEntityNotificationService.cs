using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Generic over any reference-type entity. The config is passed per call rather than fixed per
/// entity type.
/// </summary>
public interface IEntityNotificationService : ITransientService
{
    /// <summary>
    /// Sends push notification when an entity is created
    /// </summary>
    Task<List<PushNotificationResult>> NotifyEntityCreatedAsync<TEntity>(
        TEntity entity, 
        Guid operatorId, 
        EntityNotificationConfig config,
        CancellationToken cancellationToken = default)
        where TEntity : class;
}
