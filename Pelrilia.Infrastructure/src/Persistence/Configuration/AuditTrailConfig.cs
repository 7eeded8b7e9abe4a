/*
 * Maps the Trail audit entity to the AuditTrails table in the auditing schema and marks it
 * multi-tenant, so Finbuckle stores and filters its rows per tenant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Finbuckle.MultiTenant.EntityFrameworkCore.Extensions;
using Pelrilia.Infrastructure.Auditing;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class AuditTrailConfig : IEntityTypeConfiguration<Trail>
{
    public void Configure(EntityTypeBuilder<Trail> builder)
    {
        // Mark Trail as multi-tenant entity for Finbuckle
        builder.ToTable("AuditTrails", SchemaNames.Auditing)
            .IsMultiTenant();
    }
}
