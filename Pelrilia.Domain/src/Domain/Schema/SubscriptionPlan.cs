/*
 * Persisted subscription plan with a name, a price, user and storage limits and an offline flag;
 * because every setter is private, values change only through the constructor or Update.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

[Table("SubscriptionPlan", Schema = "Pelrilia")]
public class SubscriptionPlan : AuditableEntity, IAggregateRoot
{
    
    [Column("name")]
    public string Name { get; private set; } = null!;
    
    [Column("price")]
    public decimal Price { get; private set; }
    
    [Column("max_users")]
    public int MaxUsers { get; private set; }
    
    
    [Column("max_storage_mb")]
    public long MaxStorageMb { get; private set; }

    [Column("offline_support")]
    public bool OfflineSupport { get; private set; }
    
    private SubscriptionPlan() { } // EF Constructor
    
    /// <summary>
    /// When offlineSupport is omitted, a new plan gets offline support enabled.
    /// </summary>
    public SubscriptionPlan(string name, decimal price, int maxUsers, long maxStorageMb, bool offlineSupport = true)
    {
        Name = name;
        Price = price;
        MaxUsers = maxUsers;
        MaxStorageMb = maxStorageMb;
        OfflineSupport = offlineSupport;
    }
    
    /// <summary>
    /// Each argument left null keeps the current value, so Update cannot clear or reset a field by
    /// passing null; only values that differ from the stored ones are assigned.
    /// </summary>
    public SubscriptionPlan Update(
        string? name = null,
        decimal? price = null,
        int? maxUsers = null,
        long? maxStorageMb = null,
        bool? offlineSupport = null)
    {
        if (name is not null && Name != name) Name = name;
        // Decimal equality ignores scale: with Price at 10.0m, a call passing 10.00m compares
        // equal, so the stored 10.0m is kept unchanged.
        if (price is not null && Price != price.Value) Price = price.Value;
        if (maxUsers is not null && MaxUsers != maxUsers.Value) MaxUsers = maxUsers.Value;
        if (maxStorageMb is not null && MaxStorageMb != maxStorageMb.Value) MaxStorageMb = maxStorageMb.Value;
        if (offlineSupport is not null && OfflineSupport != offlineSupport.Value) OfflineSupport = offlineSupport.Value;
        return this;
    }
}
