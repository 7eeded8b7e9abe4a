/*
 * Configures occurrence categories as a tree within each operator: ParentId points to a parent
 * whose Children collection holds it, and no delete cascades from operators or parents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class OccurrenceCategoryConfig : IEntityTypeConfiguration<OccurrenceCategory>
{
    public void Configure(EntityTypeBuilder<OccurrenceCategory> builder)
    {
        // Relationships
        builder.HasOne<Operator>(oc => oc.Operator)
            .WithMany()
            .HasForeignKey(oc => oc.OperatorId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict means a category that still has children cannot be deleted until the children
        // are moved or removed.
        builder.HasOne<OccurrenceCategory>(oc => oc.Parent)
            .WithMany(oc => oc.Children)
            .HasForeignKey(oc => oc.ParentId)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(oc => oc.OperatorId);
        builder.HasIndex(oc => oc.ParentId);
        builder.HasIndex(oc => oc.IsActive);
        builder.HasIndex(oc => oc.SortOrder);
    }
}
