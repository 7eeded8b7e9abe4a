/*
 * MediatR request carrying a Guid; its handler answers with the matching EmergencyContentDto.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public record GetEmergencyContentByIdRequest(Guid Id) : IRequest<EmergencyContentDto>;
