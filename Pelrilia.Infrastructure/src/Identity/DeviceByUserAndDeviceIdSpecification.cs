/*
 * Specification that matches the one mobile device record whose user id and device id both equal
 * the given values.
 */
using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.Identity;

internal sealed class DeviceByUserAndDeviceIdSpecification : Specification<UserMobileDeviceInfo>, ISingleResultSpecification<UserMobileDeviceInfo>
{
    public DeviceByUserAndDeviceIdSpecification(string userId, string deviceId)
    {
        Query.Where(d => d.UserId == userId && d.DeviceId == deviceId);
    }
}
