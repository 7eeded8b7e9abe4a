/*
 * Maps SubscriptionPlan to its table in the SchemaNames.Pelrilia schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class SubscriptionPlanConfig : IEntityTypeConfiguration<SubscriptionPlan>
{
    public void Configure(EntityTypeBuilder<SubscriptionPlan> builder)
    {
        builder.ToTable("SubscriptionPlan", SchemaNames.Pelrilia);

        // The index is unique, so two plans cannot share a Name.
        builder.HasIndex(e => e.Name)
            .IsUnique()
            .HasDatabaseName("IX_SubscriptionPlan_Name");

        // Non-unique index for sorting or range filters on price.
        builder.HasIndex(e => e.Price)
            .HasDatabaseName("IX_SubscriptionPlan_Price");
    }
}
