/*
 * MediatR request holding a new plan's fields, answered with the new plan's Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.SubscriptionPlans;

public class CreateSubscriptionPlanRequest : IRequest<Guid>
{
    public string Name { get; set; }
    public decimal Price { get; set; }
    public int MaxUsers { get; set; }
    public long MaxStorageMb { get; set; }
    /// <summary>
    /// Stays true unless the caller sets it to false.
    /// </summary>
    public bool OfflineSupport { get; set; } = true;
}
