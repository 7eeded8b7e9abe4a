using System;
using System.ComponentModel.DataAnnotations;

namespace Pelrilia.Domain.Common.Contracts
{
    public abstract class TenantEntity : AuditableEntity, ITenantEntity
    {
        private string _tenantid;

        [Required, StringLength(64)]
        public string TenantId
        {
            // A null backing field reads as "pelrilia", so an entity never assigned a tenant
            // reports the default tenant and still passes Required.
            get => _tenantid ?? "pelrilia";
            set => _tenantid = value;
        }
    }

    public abstract class TenantEntity<T> : AuditableEntity<T>, ITenantEntity
        where T : struct, IEquatable<T>
    {
        private string _tenantid;

        [Required, StringLength(64)]
        public string TenantId
        {
            get => _tenantid ?? "pelrilia";
            set => _tenantid = value;
        }
    }
}
