/*
 * Links each publication category to an operator and to a document integration, both with
 * Restrict, so neither can be deleted while a category still references it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class PublicationCategoryConfig : IEntityTypeConfiguration<PublicationCategory>
{
    public void Configure(EntityTypeBuilder<PublicationCategory> builder)
    {
        // Relationships
        builder.HasOne<Operator>(pc => pc.Operator)
            .WithMany()
            .HasForeignKey(pc => pc.OperatorId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<Core.Domain.Schema.DocumentIntegration>(pc => pc.Integration)
            .WithMany()
            .HasForeignKey(pc => pc.IntegrationId)
            .OnDelete(DeleteBehavior.Restrict);

        // Indexes
        builder.HasIndex(pc => pc.OperatorId);
        builder.HasIndex(pc => pc.IntegrationId);
        builder.HasIndex(pc => pc.IsActive);
        // IsActive and IsDefault are indexed as filter flags; neither index is unique.
        builder.HasIndex(pc => pc.IsDefault);
    }
}
