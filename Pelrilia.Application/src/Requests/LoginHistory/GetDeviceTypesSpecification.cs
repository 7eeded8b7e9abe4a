using Ardalis.Specification;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Specification for getting distinct device types
/// </summary>
public class GetDeviceTypesSpecification : Specification<Domain.Schema.LoginHistory>
{
    /// <summary>
    /// Keeps only rows with a device type, ordered by it. The ordering is repeated in the handler
    /// after Distinct, so this ordering is not what the caller sees.
    /// </summary>
    public GetDeviceTypesSpecification()
    {
        Query.Where(lh => lh.DeviceType != null)
            .OrderBy(lh => lh.DeviceType);
    }
}
