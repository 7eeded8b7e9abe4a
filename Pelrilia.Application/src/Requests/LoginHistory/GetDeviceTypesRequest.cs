/*
 * Produces the sorted list of distinct device types seen in login history. The handler asks the
 * repository for every row the device-type specification matches, then removes nulls and
 * duplicates in memory and sorts what remains before returning it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Persistence;
using Mapster;
using Pelrilia.Domain.Schema;
using MediatR;
using Microsoft.Extensions.Logging;
using static Pelrilia.Shared.Constants.ApplicationConstants.RolesClaims;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Request to get distinct list of device types from login history
/// </summary>
public class GetDeviceTypesRequest : IRequest<List<string>>
{
}

/// <summary>
/// Handler for getting distinct device types
/// </summary>
public class GetDeviceTypesRequestHandler : IRequestHandler<GetDeviceTypesRequest, List<string>>
{
    private readonly IReadRepository<Domain.Schema.LoginHistory> _repository;

    public GetDeviceTypesRequestHandler(IReadRepository<Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<List<string>> Handle(GetDeviceTypesRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetDeviceTypesSpecification();
        // Full login history entities are loaded, one per matching row, even though only the
        // device type is read from each.
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);
        
        // Case and spelling variants stay separate because Distinct uses exact string equality.
        // Mobile, Desktop, Mobile yield [Desktop, Mobile]. Filtering nulls first keeps the
        // null-forgiving ToList correct.
        var deviceTypes = loginHistories
            .Where(lh => lh.DeviceType != null)
            .Select(lh => lh.DeviceType)
            .Distinct()
            .OrderBy(dt => dt)
            .ToList()!;

        return deviceTypes;
    }
}
