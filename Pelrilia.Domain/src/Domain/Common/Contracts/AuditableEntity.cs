/*
 * Fixes the audit base to Guid keys; its constructor adds nothing to the generic one.
 */
namespace Pelrilia.Domain.Common.Contracts;

public abstract class AuditableEntity : AuditableEntity<Guid>
{
    protected AuditableEntity()
    {
    }
}
