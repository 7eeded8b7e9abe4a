/*
 * Selects active sync-state rows whose user id and device id both equal the given values.
 */
using Ardalis.Specification;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Mobile;

public class GetDeviceSyncStateSpecification : Specification<DeviceSyncState>
{
    public GetDeviceSyncStateSpecification(string userId, string deviceId)
    {
        Query
            .Where(d => d.UserId == userId && d.DeviceId == deviceId && d.IsActive);
    }
}
