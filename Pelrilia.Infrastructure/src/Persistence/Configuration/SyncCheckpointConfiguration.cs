/*
 * Stores checkpoints of a sync run. Each row belongs to one SyncLog, records a phase and a
 * processed count, and keeps its state as JSON.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class SyncCheckpointConfiguration : IEntityTypeConfiguration<SyncCheckpoint>
{
    public void Configure(EntityTypeBuilder<SyncCheckpoint> builder)
    {
        builder.HasKey(sc => sc.Id);

        builder.Property(sc => sc.SyncLogId)
            .IsRequired();

        builder.Property(sc => sc.Phase)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(sc => sc.ProcessedCount)
            .IsRequired();

        builder.Property(sc => sc.CheckpointData)
            .IsRequired()
            .HasColumnType("jsonb");

        builder.Property(sc => sc.CreatedAt)
            .IsRequired();

        // Indexes
        builder.HasIndex(sc => sc.SyncLogId);
        // Finds a log's checkpoint for one phase. The cascade below deletes all of a SyncLog's
        // checkpoints when that log is deleted.
        builder.HasIndex(sc => new { sc.SyncLogId, sc.Phase });

        // Foreign key to SyncLog
        builder.HasOne(sc => sc.SyncLog)
            .WithMany()
            .HasForeignKey(sc => sc.SyncLogId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
