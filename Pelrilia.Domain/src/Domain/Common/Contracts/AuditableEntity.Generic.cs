/*
 * Adds creation, modification and deletion audit fields to the generic entity base; the
 * constructor stamps the creation and modification times in UTC, and the other fields stay at
 * their defaults until assigned.
 */
namespace Pelrilia.Domain.Common.Contracts;

public abstract class AuditableEntity<T> : BaseEntity<T>, IAuditableEntity, ISoftDelete
{
    public Guid CreatedBy { get; set; }
    public DateTime CreatedOn { get; private set; }
    public Guid LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }

    // Audit Trail properties
    public DateTime? DeletedOn { get; set; }
    public Guid? DeletedBy { get; set; }

    protected AuditableEntity()
    {
        CreatedOn = DateTime.UtcNow;
        LastModifiedOn = DateTime.UtcNow;
    }
}
