/*
 * Declares how one user's audit records are loaded, given the user's ID, as AuditDto entries.
 */
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Auditing;
public interface IAuditService : ITransientService
{
    Task<List<AuditDto>> GetUserTrailsAsync(Guid userId);
}
