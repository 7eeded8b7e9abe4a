/*
 * Links each bulletin to its operator with a restricted delete, so an operator that still has
 * bulletins cannot be deleted, and indexes the operator and the enabled flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class BulletinConfig : IEntityTypeConfiguration<Bulletin>
{
    public void Configure(EntityTypeBuilder<Bulletin> builder)
    {
        builder.HasOne(b => b.Operator)
               .WithMany(o => o.Bulletins)
               .HasForeignKey(b => b.OperatorId)
               .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(b => b.OperatorId);
        builder.HasIndex(b => b.IsEnabled);
    }
}
