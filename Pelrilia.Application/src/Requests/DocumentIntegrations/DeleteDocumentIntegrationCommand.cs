/*
 * MediatR request that names one document integration by its ID and expects a Guid in response.
 */
namespace Pelrilia.Application.Requests.DocumentIntegrations;

public record DeleteDocumentIntegrationCommand(Guid Id) : IRequest<Guid>;
