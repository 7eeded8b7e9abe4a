/*
 * Records when and by whom an entity was deleted; both are nullable.
 */
using System;

namespace Pelrilia.Domain.Common.Contracts
{
    public interface ISoftDelete
    {
        DateTime? DeletedOn { get; set; }
        Guid? DeletedBy { get; set; }
    }
}
