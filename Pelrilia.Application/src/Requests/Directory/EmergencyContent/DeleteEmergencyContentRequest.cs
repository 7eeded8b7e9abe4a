/*
 * MediatR request carrying the Guid of emergency content to delete; its handler returns no value.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public record DeleteEmergencyContentRequest(Guid Id) : IRequest;
