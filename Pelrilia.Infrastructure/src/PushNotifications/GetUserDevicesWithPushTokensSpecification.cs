using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Specification for getting user mobile devices that have push tokens.
/// Returns active devices with valid push tokens.
/// </summary>
internal class GetUserDevicesWithPushTokensSpecification : Specification<UserMobileDeviceInfo>
{
    public GetUserDevicesWithPushTokensSpecification(string userId)
    {
        // The empty-token check here lets the query itself drop devices without a usable token
        // before they reach the orchestrator.
        Query.Where(d => 
            d.UserId == userId && 
            d.IsActive && 
            !d.IsBlocked &&
            !string.IsNullOrEmpty(d.PushToken));
    }
}
