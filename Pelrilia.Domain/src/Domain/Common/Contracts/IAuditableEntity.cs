/*
 * Audit contract for the creator and last modifier ids and times; CreatedOn has no setter here.
 */
using System;

namespace Pelrilia.Domain.Common.Contracts
{
    public interface IAuditableEntity
    {
        Guid CreatedBy { get; set; }
        DateTime CreatedOn { get; }
        Guid LastModifiedBy { get; set; }
        DateTime? LastModifiedOn { get; set; }
    }
}
