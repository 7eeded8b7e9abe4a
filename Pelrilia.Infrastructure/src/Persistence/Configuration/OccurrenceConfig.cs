/*
 * Makes Occurrence the owner of its files and of its category and report-type mapping rows, which
 * are deleted along with it. Each occurrence hangs off an Operator, and that operator cannot be
 * deleted while occurrences still reference it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class OccurrenceConfig : IEntityTypeConfiguration<Occurrence>
{
    public void Configure(EntityTypeBuilder<Occurrence> builder)
    {
        // Relationships
        builder.HasOne<Operator>(o => o.Operator)
            .WithMany(op => op.Occurrences)
            .HasForeignKey(o => o.OperatorId)
            .OnDelete(DeleteBehavior.Restrict);

        // This cascade and the two on the mapping sets below mean that deleting an occurrence also
        // deletes its OccurrenceFile, OccurrenceCategoryMapping and OccurrenceReportTypeMapping
        // rows.
        builder.HasMany<OccurrenceFile>(o => o.Files)
            .WithOne(f => f.Occurrence)
            .HasForeignKey(f => f.OccurrenceId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany<OccurrenceCategoryMapping>(o => o.CategoryMappings)
            .WithOne(m => m.Occurrence)
            .HasForeignKey(m => m.OccurrenceId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany<OccurrenceReportTypeMapping>(o => o.ReportTypeMappings)
            .WithOne(m => m.Occurrence)
            .HasForeignKey(m => m.OccurrenceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Indexes
        builder.HasIndex(o => o.OperatorId);
        builder.HasIndex(o => o.Status);
        builder.HasIndex(o => o.ReportNumber);
        builder.HasIndex(o => o.OccurrenceDateTime);
        builder.HasIndex(o => o.IsArchived);
    }
}
