/*
 * MediatR request for one document integration, identified by its Guid and answered with its DTO.
 */
using MediatR;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public record GetDocumentIntegrationQuery(Guid Id) : IRequest<DocumentIntegrationDto>;
