/*
 * Maps Operator to the "Operator" table in the SchemaNames.Pelrilia schema and declares its named
 * indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class OperatorConfig : IEntityTypeConfiguration<Operator>
{
    public void Configure(EntityTypeBuilder<Operator> builder)
    {
        builder.ToTable("Operator", SchemaNames.Pelrilia);

        // The index is unique, so inserting a second operator with an existing Code fails in the
        // database.
        builder.HasIndex(e => e.Code)
            .IsUnique()
            .HasDatabaseName("IX_Operator_Code");

        builder.HasIndex(e => e.Name)
            .HasDatabaseName("IX_Operator_Name");

        builder.HasIndex(e => e.IsActive)
            .HasDatabaseName("IX_Operator_IsActive");

        // Composite index for queries that filter active operators by country.
        builder.HasIndex(e => new { e.IsActive, e.Country })
            .HasDatabaseName("IX_Operator_IsActive_Country");
    }
}
