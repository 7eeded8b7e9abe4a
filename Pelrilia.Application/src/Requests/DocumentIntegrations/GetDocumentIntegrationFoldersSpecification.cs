/*
 * Builds queries for an integration's folders in one tenant, loading each folder's documents, with
 * optional search and active-state filters, ordered by Path. The request constructor returns every
 * match, while the parameter constructor returns one page of the same query.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Specification to get document integration folders with optional filtering and pagination
/// </summary>
public class GetDocumentIntegrationFoldersSpecification : Specification<DocumentIntegrationFolder>
{
    public GetDocumentIntegrationFoldersSpecification(GetDocumentIntegrationFoldersQuery request, string tenant)
    {
        Query.Include(df => df.Documents)
             .Where(df => df.IntegrationId == request.IntegrationId && df.TenantId == tenant);

        if (!string.IsNullOrWhiteSpace(request.SearchString))
        {
            // Unlike the synced-document searches, the search string is used as given, without
            // trimming or lowercasing, against Name or Path.
            Query.Where(df => df.Name.Contains(request.SearchString) || df.Path.Contains(request.SearchString));
        }

        if (request.IsActive.HasValue)
        {
            // A null IsActive returns both active and inactive folders.
            Query.Where(df => df.IsActive == request.IsActive.Value);
        }

        // Order by Path
        Query.OrderBy(df => df.Path);
    }

    /// <summary>
    /// Same filters as the request-based constructor, and one page of pageSize folders.
    /// </summary>
    public GetDocumentIntegrationFoldersSpecification(
        Guid integrationId,
        int pageNumber,
        int pageSize,
        string searchString,
        bool? isActive,
        string tenant)
    {
        Query.Include(df => df.Documents)
             .Where(df => df.IntegrationId == integrationId && df.TenantId == tenant);

        if (!string.IsNullOrWhiteSpace(searchString))
        {
            Query.Where(df => df.Name.Contains(searchString) || df.Path.Contains(searchString));
        }

        if (isActive.HasValue)
        {
            Query.Where(df => df.IsActive == isActive.Value);
        }

        // Order by Path
        Query.OrderBy(df => df.Path);
        // Page numbers start at 1: page 2 with size 50 skips 50 folders and takes 50.
        Query.Skip((pageNumber - 1) * pageSize).Take(pageSize);
    }
}
