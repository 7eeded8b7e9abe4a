/*
 * Declares the notices sent when documents change. After a sync, it takes separate lists of added,
 * updated and deleted document IDs with the sync log's ID. Other notices cover documents newly
 * assigned to a role and documents whose publication category changed.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Common.Interfaces;

public interface IDocumentSyncNotificationService : ITransientService
{
    Task NotifySyncCompletedAsync(
        DocumentIntegration integration,
        IReadOnlyList<Guid> addedDocumentIds,
        IReadOnlyList<Guid> updatedDocumentIds,
        IReadOnlyList<Guid> deletedDocumentIds,
        Guid syncLogId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The role is given by its Identity name rather than an ID, and the tenant and operator scope
    /// it.
    /// </summary>
    Task NotifyDocumentsAssignedToRoleAsync(
        string identityRoleName,
        string tenantId,
        Guid operatorId,
        IReadOnlyList<Guid> newlyAssignedDocumentIds,
        CancellationToken cancellationToken = default);

    Task NotifyDocumentCategoryChangedAsync(
        string tenantId,
        Guid operatorId,
        Guid publicationCategoryId,
        IReadOnlyList<Guid> documentIds,
        CancellationToken cancellationToken = default);
}
