/*
 * Configures push notification settings for each operator. It caps the lengths of the provider
 * name, the FCM fields and the last test and error text, and its indexes allow at most one row per
 * operator and provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Persistence.Configuration;

public class PushNotificationIntegrationConfiguration : IEntityTypeConfiguration<PushNotificationIntegration>
{
    public void Configure(EntityTypeBuilder<PushNotificationIntegration> builder)
    {
        builder.HasKey(pni => pni.Id);

        builder.Property(pni => pni.Provider)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(pni => pni.FcmServerKey)
            .HasMaxLength(500);

        builder.Property(pni => pni.FcmSenderId)
            .HasMaxLength(100);

        builder.Property(pni => pni.FcmProjectId)
            .HasMaxLength(200);

        builder.Property(pni => pni.LastTestResult)
            .HasMaxLength(1000);

        builder.Property(pni => pni.LastError)
            .HasMaxLength(2000);

        // Indexes
        builder.HasIndex(pni => new { pni.OperatorId, pni.Provider }).IsUnique().HasDatabaseName("IX_PushNotificationIntegration_Operator_Provider");
        builder.HasIndex(pni => pni.OperatorId).HasDatabaseName("IX_PushNotificationIntegration_OperatorId");
        builder.HasIndex(pni => pni.IsEnabled).HasDatabaseName("IX_PushNotificationIntegration_IsEnabled");

        // Relationships
        builder.HasOne<Operator>(pni => pni.Operator)
            .WithMany()
            .HasForeignKey(pni => pni.OperatorId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
