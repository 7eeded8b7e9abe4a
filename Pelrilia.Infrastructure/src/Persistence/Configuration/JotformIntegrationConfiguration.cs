/*
 * Stores each operator's Jotform connection: a required name unique per operator, an encrypted API
 * key up to 3000 characters, a team id and a required base URL, linked to its operator with a
 * restricted delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Entity configuration for JotformIntegration
/// </summary>
public class JotformIntegrationConfiguration : IEntityTypeConfiguration<JotformIntegration>
{
    public void Configure(EntityTypeBuilder<JotformIntegration> builder)
    {
        builder.HasKey(ji => ji.Id);

        // Properties
        builder.Property(ji => ji.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(ji => ji.EncryptedApiKey)
            .IsRequired()
            .HasMaxLength(3000);

        // TeamId sets only a length, so its nullability follows the entity's annotation.
        builder.Property(ji => ji.TeamId)
            .HasMaxLength(100);

        builder.Property(ji => ji.BaseUrl)
            .IsRequired()
            .HasMaxLength(500);

        // Indexes
        builder.HasIndex(ji => new { ji.OperatorId, ji.Name })
            .IsUnique();

        builder.HasIndex(ji => ji.OperatorId);

        builder.HasIndex(ji => ji.IsActive);

        // Relationships
        builder.HasOne(ji => ji.Operator)
            .WithMany()
            .HasForeignKey(ji => ji.OperatorId)
            .OnDelete(DeleteBehavior.Restrict); // Don't delete integrations when operator is deleted
    }
}
