/*
 * Declares the queries behind an audit trail. They return a filtered, paged list of entries and
 * the details of one entry by ID, which may be null. They also return the distinct audit table
 * names and audit types as string lists.
 */
using Pelrilia.Application.Auditing;
using Pelrilia.Application.Common.Models;

namespace Pelrilia.Application.Common.Interfaces;

public interface IAuditTrailService : ITransientService
{
    Task<PaginationResponse<AuditTrailDto>> GetAuditTrailsAsync(AuditTrailFilterRequest request, CancellationToken cancellationToken = default);
    Task<AuditTrailDto?> GetAuditTrailDetailsAsync(Guid id, CancellationToken cancellationToken = default);
    Task<List<string>> GetAuditTablesAsync(CancellationToken cancellationToken = default);
    Task<List<string>> GetAuditTypesAsync(CancellationToken cancellationToken = default);
}
