/*
 * Adds one composite index so an operator's links can be fetched by operator alone, or by operator
 * and category together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class OperatorLinkConfig : IEntityTypeConfiguration<OperatorLink>
{
    public void Configure(EntityTypeBuilder<OperatorLink> builder)
    {
        builder.HasIndex(e => new { e.OperatorId, e.Category })
            .HasDatabaseName("IX_OperatorLink_OperatorId_Category");
    }
}
