/*
 * Requests one page of mobile sync data for a device, answered with a MobileSyncResponseDto.
 */
using MediatR;
using Pelrilia.Application.Dto.Mobile;

namespace Pelrilia.Application.Requests.Mobile;

public record GetDeltaSyncRequest(
    DateTime? LastSyncTimestamp,
    string DeviceId,
    int PageSize = 100,
    string ContinuationToken = null) : IRequest<MobileSyncResponseDto>;
