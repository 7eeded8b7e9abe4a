/*
 * Exposes a settable string tenant identifier on an entity.
 */
namespace Pelrilia.Domain.Common.Contracts
{
    public interface ITenantEntity
    {
        string TenantId { get; set; }
    }
}
