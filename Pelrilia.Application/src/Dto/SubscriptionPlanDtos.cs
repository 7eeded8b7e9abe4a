// Subscription plan read models, filled from SubscriptionPlan by Mapster.
namespace Pelrilia.Application.Dto;

public class SubscriptionPlanDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Price is decimal, so amounts keep exact decimal digits instead of binary floating-point
    /// rounding.
    /// </summary>
    public decimal Price { get; set; }
    public int MaxUsers { get; set; }
    public long MaxStorageMb { get; set; }
    public bool OfflineSupport { get; set; }
    public DateTime CreatedOn { get; set; }
}

/// <summary>
/// Only Id and Name, enough for a selection list to show a plan and return its id.
/// </summary>
public class SubscriptionPlanDropdownDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
