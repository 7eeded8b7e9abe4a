/*
 * Turns document changes into stored and pushed notifications for the users of an operator's
 * roles. Three public entry points cover a completed sync, documents newly assigned to a role, and
 * documents moved into a category. Each one reads documents, categories and role access without
 * tracking, resolves recipients through UserManager, and builds a string payload. It then hands
 * the notification to the repository and afterwards to the push service. BuildTitle and BuildBody
 * produce the shared text, and each entry point logs exceptions from its main work instead of
 * rethrowing them.
 */
using System.Text.Json;
using Ardalis.Specification;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Schema;
using PelriliaDomainSchema = Pelrilia.Domain.Schema;
using PelriliaEntities = Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Infrastructure.Identity;
using Pelrilia.Infrastructure.Persistence.Context;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Reads through ApplicationDbContext directly but writes notifications only through the
/// repository, so queries here never change tracked state.
/// </summary>
public class DocumentSyncNotificationService(
    IPushNotificationService pushNotificationService,
    UserManager<ApplicationUser> userManager,
    ApplicationDbContext db,
    IRepository<PelriliaDomainSchema.Notification> notificationRepository,
    ILogger<DocumentSyncNotificationService> logger) : IDocumentSyncNotificationService, ITransientService
{
    /// <summary>
    /// Sends one notification per publication category, addressed to every user in any of the
    /// integration's operator roles that can access a changed document in that category. A document
    /// without a category or without a named role is left out of every count and title.
    /// </summary>
    public async Task NotifySyncCompletedAsync(
        PelriliaEntities.DocumentIntegration integration,
        IReadOnlyList<Guid> addedDocumentIds,
        IReadOnlyList<Guid> updatedDocumentIds,
        IReadOnlyList<Guid> deletedDocumentIds,
        Guid syncLogId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Build quick look-ups for incoming document ids
            var addedSet = addedDocumentIds.ToHashSet();
            var updatedSet = updatedDocumentIds.ToHashSet();
            var deletedSet = deletedDocumentIds.ToHashSet();

            // A document id listed under more than one change kind appears once here but stays in
            // each matching list later. For example, an id in both added and updated gives
            // addedCount 1 and updatedCount 1.
            var changedDocIds = addedSet.Count == 0 && updatedSet.Count == 0 && deletedSet.Count == 0
                ? new HashSet<Guid>()
                : addedSet.Union(updatedSet).Union(deletedSet).ToHashSet();

            // With no ids at all, no query is run.
            if (changedDocIds.Count == 0)
                return;

            // Load the changed documents of this integration that belong to a publication category
            var changedDocs = await db.SyncedDocuments
                .AsNoTracking()
                .Where(d =>
                    d.IntegrationId == integration.Id
                    && changedDocIds.Contains(d.Id)
                    && d.PublicationCategoryId != null)
                .Select(d => new { d.Id, d.Title, PublicationCategoryId = d.PublicationCategoryId!.Value })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The query does not exclude deleted rows, so a deleted id still counts as long as its
            // row is returned for this integration with a category.
            if (changedDocs.Count == 0)
                return;

            // Keyed by id so the title loops below can look up titles without another query.
            var docsById = changedDocs.ToDictionary(d => d.Id, d => d);
            var eligibleDocIds = docsById.Keys.ToHashSet();

            // Find the operator's roles that have access to these documents
            var roleAccessRows = await db.RoleDocumentAccesses
                .AsNoTracking()
                .Where(r =>
                    r.TenantId == integration.TenantId
                    && eligibleDocIds.Contains(r.DocumentId))
                .Join(
                    db.Roles.AsNoTracking(),
                    r => r.RoleId,
                    role => role.Id,
                    (r, role) => new { r.DocumentId, RoleName = role.Name, role.OperatorId })
                .Where(x => x.OperatorId == integration.OperatorId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The join keeps only access rows in the integration's tenant whose role belongs to
            // the integration's operator. With no such rows there is nobody to notify.
            if (roleAccessRows.Count == 0)
                return;

            // Drops blank role names, groups by document and removes repeated names with ordinal
            // comparison. For example, rows (A, Editors), (A, Editors), (A, Viewers) give A →
            // [Editors, Viewers].
            var roleNamesByDocId = roleAccessRows
                .Where(x => !string.IsNullOrWhiteSpace(x.RoleName))
                .GroupBy(x => x.DocumentId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(x => x.RoleName).Distinct(StringComparer.Ordinal).ToList());

            if (roleNamesByDocId.Count == 0)
                return;

            // Only documents with at least one named role take part from here on.
            var notifyDocIds = roleNamesByDocId.Keys.ToHashSet();

            // Get all category ids that have documents to notify about
            var categoryIds = changedDocs
                .Where(d => notifyDocIds.Contains(d.Id))
                .Select(d => d.PublicationCategoryId)
                .Distinct()
                .ToList();

            // Category names are read only within the integration's tenant. An id missing there
            // falls back to "Uncategorized" below.
            var categories = await db.PublicationCategories
                .AsNoTracking()
                .Where(c => c.TenantId == integration.TenantId && categoryIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var categoryNameById = categories.ToDictionary(c => c.Id, c => c.Name);

            // Group docs by their publication category
            var byCategory = changedDocs
                .Where(d => notifyDocIds.Contains(d.Id))
                .GroupBy(d => d.PublicationCategoryId)
                .Select(g => new
                {
                    CategoryId = g.Key,
                    AddedDocIds = g.Select(d => d.Id).Where(id => addedSet.Contains(id)).ToList(),
                    UpdatedDocIds = g.Select(d => d.Id).Where(id => updatedSet.Contains(id)).ToList(),
                    DeletedDocIds = g.Select(d => d.Id).Where(id => deletedSet.Contains(id)).ToList(),
                })
                .ToList();

            // Each category gets its own notification. Categories with no recipients are skipped
            // without stopping the loop.
            foreach (var group in byCategory)
            {
                var categoryName = categoryNameById.TryGetValue(group.CategoryId, out var name)
                    ? name
                    : "Uncategorized";

                // Blank titles are skipped, the rest are trimmed and case-insensitive duplicates
                // are removed. " Report " and "report" become the single title "Report", so the
                // title list can be shorter than addedCount.
                var addedTitles = group.AddedDocIds
                    .Select(id => docsById[id].Title)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var updatedTitles = group.UpdatedDocIds
                    .Select(id => docsById[id].Title)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Counts are taken from document ids, not titles, so they include documents whose
                // titles are blank or duplicated.
                var addedCount = group.AddedDocIds.Count;
                var updatedCount = group.UpdatedDocIds.Count;
                var deletedCount = group.DeletedDocIds.Count;

                // Collect the roles with access to any of the changed documents in this category
                var targetRoleNames = new HashSet<string>(StringComparer.Ordinal);
                // Roles come from every changed document in this category, whatever kind of change
                // it had.
                foreach (var docId in group.AddedDocIds.Concat(group.UpdatedDocIds).Concat(group.DeletedDocIds))
                {
                    if (!roleNamesByDocId.TryGetValue(docId, out var roleNames))
                        continue;

                    foreach (var roleName in roleNames)
                    {
                        if (!string.IsNullOrWhiteSpace(roleName))
                            targetRoleNames.Add(roleName);
                    }
                }

                if (targetRoleNames.Count == 0)
                    continue;

                // A user who is in several of the target roles is added only once.
                var targetUserIds = new HashSet<string>(StringComparer.Ordinal);

                // Get users in matching roles (tenant-filtered by UserManager query filter)
                foreach (var roleName in targetRoleNames)
                {
                    var usersInRole = await userManager.GetUsersInRoleAsync(roleName).ConfigureAwait(false);
                    foreach (var user in usersInRole)
                    {
                        if (!string.IsNullOrWhiteSpace(user.Id))
                            targetUserIds.Add(user.Id);
                    }
                }

                if (targetUserIds.Count == 0)
                    continue;

                var title = BuildTitle(categoryName);
                var body = BuildBody(categoryName, addedCount, updatedCount, deletedCount, addedTitles, updatedTitles);

                // Every value is a string. The title lists are capped at 10 entries, while the
                // totals give the full deduplicated count. For example, 14 added titles give 10
                // entries in added_files and "14" in added_files_total.
                var notificationData = new Dictionary<string, string>
                {
                    ["integration_id"] = integration.Id.ToString(),
                    ["integration_name"] = integration.Name ?? string.Empty,
                    ["sync_log_id"] = syncLogId.ToString(),
                    ["publication_category_id"] = group.CategoryId.ToString(),
                    ["publication_category_name"] = categoryName,
                    ["files_added"] = addedCount.ToString(),
                    ["files_updated"] = updatedCount.ToString(),
                    ["files_deleted"] = deletedCount.ToString(),
                    ["added_files"] = JsonSerializer.Serialize(addedTitles.Take(10).ToList()),
                    ["updated_files"] = JsonSerializer.Serialize(updatedTitles.Take(10).ToList()),
                    ["added_files_total"] = addedTitles.Count.ToString(),
                    ["updated_files_total"] = updatedTitles.Count.ToString(),
                    ["type"] = "DocumentSyncUpdate",
                    ["notification_event"] = "SyncCompleted",
                    ["provider"] = integration.Provider ?? string.Empty
                };

                // Payload and TargetUserIds are stored as parsed JSON documents built from the
                // serialized dictionary and user id list.
                var notification = new Domain.Schema.Notification(
                    integration.OperatorId,
                    title,
                    body,
                    "Broadcast",
                    "Update",
                    "Publication")
                {
                    Priority = "Normal",
                    ActionUrl = $"pelrilia://integrations/{integration.Id}/documents",
                    Payload = JsonDocument.Parse(JsonSerializer.Serialize(notificationData)),
                    TargetUserIds = JsonDocument.Parse(JsonSerializer.Serialize(targetUserIds.ToList()))
                };

                // The notification goes to the repository before it is sent. If either call
                // throws, the catch below ends the whole method, so any remaining categories get
                // no notification.
                await notificationRepository.AddAsync(notification, cancellationToken).ConfigureAwait(false);
                var results = await pushNotificationService
                    .SendNotificationAsync(notification, cancellationToken)
                    .ConfigureAwait(false);

                // These counts are used only for the log entry. A failed delivery does not change
                // what has already been stored.
                var successCount = results.Count(r => r.Success);
                var failureCount = results.Count(r => !r.Success);

                logger.LogInformation(
                    "Document sync push notification sent for integration {IntegrationId} category {CategoryId}. Users: {UserCount}, Success: {SuccessCount}, Failed: {FailureCount}",
                    integration.Id,
                    group.CategoryId,
                    targetUserIds.Count,
                    successCount,
                    failureCount);
            }
        }
        catch (Exception ex)
        {
            // Catches every exception from the steps above, including cancellation, so the caller
            // never sees a failure from this method.
            logger.LogError(ex, "Error sending document sync push notification for integration {IntegrationId}. Sync completed successfully; push failure is non-fatal.", integration.Id);
        }
    }

    /// <summary>
    /// Tells the users of one named role about documents just given to it, with one notification
    /// per category. Every notification goes to the same users, and documents must belong to the
    /// tenant and to an integration of the given operator.
    /// </summary>
    public async Task NotifyDocumentsAssignedToRoleAsync(
        string identityRoleName,
        string tenantId,
        Guid operatorId,
        IReadOnlyList<Guid> newlyAssignedDocumentIds,
        CancellationToken cancellationToken = default)
    {
        // This guard runs outside the try, so empty input returns before any query.
        if (newlyAssignedDocumentIds.Count == 0 || string.IsNullOrWhiteSpace(identityRoleName))
            return;

        try
        {
            // Find users in the assigned role
            var usersInRole = await userManager.GetUsersInRoleAsync(identityRoleName).ConfigureAwait(false);
            // Recipients are resolved first, so a role with no users skips the document queries.
            var targetUserIds = usersInRole
                .Select(u => u.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (targetUserIds.Count == 0)
                return;

            // Load documents and look up publication categories for the title
            var changedDocs = await db.SyncedDocuments
                .AsNoTracking()
                .Where(d => d.TenantId == tenantId && newlyAssignedDocumentIds.Contains(d.Id) && d.PublicationCategoryId != null && d.Integration!.OperatorId == operatorId)
                .Select(d => new { d.Id, d.Title, PublicationCategoryId = d.PublicationCategoryId!.Value, d.IntegrationId })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            if (changedDocs.Count == 0)
                return;

            // Titles are trimmed and deduplicated per category. When a category's documents come
            // from several integrations, only the first integration id, in query order, is used
            // for the payload and the action URL.
            var byCategory = changedDocs
                .GroupBy(d => d.PublicationCategoryId)
                .Select(g => new
                {
                    CategoryId = g.Key,
                    Titles = g
                        .Select(x => x.Title)
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .Select(t => t.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    IntegrationId = g.Select(x => x.IntegrationId).Distinct().First(),
                })
                .ToList();

            // Category names are loaded in one query for all groups.
            var categoryIds = byCategory.Select(g => g.CategoryId).Distinct().ToList();

            var categories = await db.PublicationCategories
                .AsNoTracking()
                .Where(c => c.TenantId == tenantId && categoryIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var categoryNameById = categories.ToDictionary(c => c.Id, c => c.Name);

            foreach (var group in byCategory)
            {
                var categoryName = categoryNameById.TryGetValue(group.CategoryId, out var name)
                    ? name
                    : "Uncategorized";

                // The added count passed on is the number of distinct titles, not of documents.
                // Three documents with two blank titles give 1, and if every title is blank the
                // count is 0 and the body falls back to the generic synced text.
                var addedTitles = group.Titles;
                var title = BuildTitle(categoryName);
                var body = BuildBody(categoryName, addedTitles.Count, 0, 0, addedTitles, new List<string>());

                // No sync log applies here, so the payload carries the empty GUID and the
                // RoleAssigned event, with the update and delete fields set to zero.
                var notificationData = new Dictionary<string, string>
                {
                    ["integration_id"] = group.IntegrationId.ToString(),
                    ["integration_name"] = string.Empty,
                    ["sync_log_id"] = Guid.Empty.ToString(),
                    ["publication_category_id"] = group.CategoryId.ToString(),
                    ["publication_category_name"] = categoryName,
                    ["files_added"] = addedTitles.Count.ToString(),
                    ["files_updated"] = "0",
                    ["files_deleted"] = "0",
                    ["added_files"] = JsonSerializer.Serialize(addedTitles.Take(10).ToList()),
                    ["updated_files"] = JsonSerializer.Serialize(new string[] { }),
                    ["added_files_total"] = addedTitles.Count.ToString(),
                    ["updated_files_total"] = "0",
                    ["type"] = "DocumentSyncUpdate",
                    ["notification_event"] = "RoleAssigned",
                    ["provider"] = string.Empty
                };

                var notification = new Domain.Schema.Notification(
                    operatorId,
                    title,
                    body,
                    "Broadcast",
                    "Update",
                    "Publication")
                {
                    Priority = "Normal",
                    ActionUrl = $"pelrilia://integrations/{group.IntegrationId}/documents",
                    Payload = JsonDocument.Parse(JsonSerializer.Serialize(notificationData)),
                    TargetUserIds = JsonDocument.Parse(JsonSerializer.Serialize(targetUserIds)),
                };

                await notificationRepository.AddAsync(notification, cancellationToken).ConfigureAwait(false);
                // The send results are not inspected or logged on this path.
                await pushNotificationService.SendNotificationAsync(notification, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending role-assignment document push. Non-fatal.");
        }
    }

    /// <summary>
    /// Sends a single notification about documents now in one category. It goes to all users of the
    /// operator's roles that can access any of those documents.
    /// </summary>
    public async Task NotifyDocumentCategoryChangedAsync(
        string tenantId,
        Guid operatorId,
        Guid publicationCategoryId,
        IReadOnlyList<Guid> documentIds,
        CancellationToken cancellationToken = default)
    {
        // An empty category id or an empty id list ends the call before any query.
        if (publicationCategoryId == Guid.Empty || documentIds.Count == 0)
            return;

        try
        {
            // Load the documents in the category, scoped to operator
            var docs = await db.SyncedDocuments
                .AsNoTracking()
                .Where(d =>
                    d.TenantId == tenantId
                    && d.Integration!.OperatorId == operatorId
                    && d.PublicationCategoryId == publicationCategoryId
                    && documentIds.Contains(d.Id)
                    && !d.IsDeleted)
                .Select(d => new { d.Id, d.Title, d.IntegrationId })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Unlike the sync path, deleted documents are excluded, and only documents still in
            // the given category are kept.
            if (docs.Count == 0)
                return;

            // Load the category name
            var category = await db.PublicationCategories
                .AsNoTracking()
                .Where(c => c.TenantId == tenantId && c.Id == publicationCategoryId)
                .Select(c => c.Name)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // A category missing from the tenant still produces a notification, labelled
            // "Uncategorized".
            var categoryName = category ?? "Uncategorized";

            // Find the operator's roles with access to these documents
            var loadedDocIds = docs.Select(d => d.Id).ToList();
            // Blank role names are filtered in the query itself, so no separate pass is needed
            // before the distinct list below.
            var roleIdAndNames = await db.RoleDocumentAccesses
                .AsNoTracking()
                .Where(r =>
                    r.TenantId == tenantId
                    && loadedDocIds.Contains(r.DocumentId))
                .Join(
                    db.Roles.AsNoTracking(),
                    r => r.RoleId,
                    role => role.Id,
                    (r, role) => new { r.DocumentId, RoleName = role.Name, role.OperatorId })
                .Where(x => x.OperatorId == operatorId && !string.IsNullOrWhiteSpace(x.RoleName))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var targetRoleNames = roleIdAndNames
                .Select(x => x.RoleName)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (targetRoleNames.Count == 0)
                return;

            // The HashSet removes users who belong to more than one target role.
            var targetUserIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var roleName in targetRoleNames)
            {
                var usersInRole = await userManager.GetUsersInRoleAsync(roleName).ConfigureAwait(false);
                foreach (var user in usersInRole)
                {
                    if (!string.IsNullOrWhiteSpace(user.Id))
                        targetUserIds.Add(user.Id);
                }
            }

            if (targetUserIds.Count == 0)
                return;

            // The updated count below is the number of documents, while the title list is trimmed
            // and deduplicated, so the two can differ.
            var updatedTitles = docs
                .Select(d => d.Title)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var updatedCount = docs.Count;
            var title = BuildTitle(categoryName);
            var body = BuildBody(categoryName, 0, updatedCount, 0, new List<string>(), updatedTitles);

            // Only one integration id is used even when the documents span several. When that id
            // is the empty GUID, the URL falls back to the general documents path.
            var integrationId = docs.Select(d => d.IntegrationId).Distinct().FirstOrDefault();
            var actionUrl = integrationId == Guid.Empty
                ? "pelrilia://integrations/documents"
                : $"pelrilia://integrations/{integrationId}/documents";

            // The payload reports every document as updated and uses the CategoryChanged event.
            // The updated title list is capped at 10.
            var notificationData = new Dictionary<string, string>
            {
                ["integration_id"] = integrationId.ToString(),
                ["integration_name"] = string.Empty,
                ["sync_log_id"] = Guid.Empty.ToString(),
                ["publication_category_id"] = publicationCategoryId.ToString(),
                ["publication_category_name"] = categoryName,
                ["files_added"] = "0",
                ["files_updated"] = updatedCount.ToString(),
                ["files_deleted"] = "0",
                ["added_files"] = JsonSerializer.Serialize(new string[] { }),
                ["updated_files"] = JsonSerializer.Serialize(updatedTitles.Take(10).ToList()),
                ["added_files_total"] = "0",
                ["updated_files_total"] = updatedTitles.Count.ToString(),
                ["type"] = "DocumentSyncUpdate",
                ["notification_event"] = "CategoryChanged",
                ["provider"] = string.Empty
            };

            var notification = new Domain.Schema.Notification(
                operatorId,
                title,
                body,
                "Broadcast",
                "Update",
                "Publication")
            {
                Priority = "Normal",
                ActionUrl = actionUrl,
                Payload = JsonDocument.Parse(JsonSerializer.Serialize(notificationData)),
                TargetUserIds = JsonDocument.Parse(JsonSerializer.Serialize(targetUserIds.ToList())),
            };

            // The notification goes to the repository before it is sent. An exception from either
            // call goes to the catch below, and the send results are not inspected.
            await notificationRepository.AddAsync(notification, cancellationToken).ConfigureAwait(false);
            await pushNotificationService.SendNotificationAsync(notification, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending category-changed document push. Non-fatal.");
        }
    }

    /// <summary>
    /// Shared by all three paths, so every notification title depends only on the category name.
    /// </summary>
    private static string BuildTitle(string categoryName)
        => $"Publication updates in {categoryName}";

    /// <summary>
    /// Builds a count summary followed by up to three titles per list. For example, 2 added, 1
    /// updated, titles [A, B] and [C] in "Forms" give "2 new document(s), 1 document(s) updated
    /// available in Forms. New: A, B | Updated: C."
    /// </summary>
    private static string BuildBody(
        string categoryName,
        int filesAdded,
        int filesUpdated,
        int filesDeleted,
        List<string> addedTitles,
        List<string> updatedTitles)
    {
        var countParts = new List<string>();
        if (filesAdded > 0)
            countParts.Add($"{filesAdded} new document(s)");
        if (filesUpdated > 0)
            countParts.Add($"{filesUpdated} document(s) updated");
        if (filesDeleted > 0)
            countParts.Add($"{filesDeleted} document(s) removed");

        // When all counts are zero or negative, any titles passed in are ignored and a generic
        // line is returned.
        if (countParts.Count == 0)
            return "Your documents have been synced.";

        var countSummary = string.Join(", ", countParts) + $" available in {categoryName}.";

        // Only the first three titles of each list appear in the text; the payload carries up to
        // ten.
        var detailParts = new List<string>();
        if (addedTitles.Count > 0)
            detailParts.Add($"New: {string.Join(", ", addedTitles.Take(3))}");
        if (updatedTitles.Count > 0)
            detailParts.Add($"Updated: {string.Join(", ", updatedTitles.Take(3))}");

        // With counts but no titles, the body is just the summary, which already ends in a period.
        return detailParts.Count > 0
            ? $"{countSummary} {string.Join(" | ", detailParts)}."
            : countSummary;
    }
}
