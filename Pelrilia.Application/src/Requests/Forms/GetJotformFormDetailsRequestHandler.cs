/*
 * Returns the live details of one Jotform form for an operator, with that operator's name filled
 * in. It first finds the active integration for the operator within the current user's tenant and
 * decrypts the stored API key. It then calls the Jotform service with the key, the integration's
 * base URL and an optional team ID. If no integration matches, a NotFoundException is thrown
 * before any remote call or operator lookup.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.JotformIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

public class GetJotformFormDetailsRequestHandler : IRequestHandler<GetJotformFormDetailsRequest, JotformFormDetailsDto>
{
    private readonly IJotformService _jotformService;
    private readonly IReadRepository<JotformIntegration> _integrationRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;

    public GetJotformFormDetailsRequestHandler(
        IJotformService jotformService,
        IReadRepository<JotformIntegration> integrationRepository,
        IReadRepository<Operator> operatorRepository,
        ICurrentUser currentUser,
        ICredentialEncryptionService encryptionService)
    {
        _jotformService = jotformService;
        _integrationRepository = integrationRepository;
        _operatorRepository = operatorRepository;
        _currentUser = currentUser;
        _encryptionService = encryptionService;
    }

    public async Task<JotformFormDetailsDto> Handle(GetJotformFormDetailsRequest request, CancellationToken cancellationToken)
    {
        // The credentials must be resolved first because GetFormDetailsAsync needs the key, base
        // URL and team ID.
        var (apiKey, baseUrl, teamId) = await GetOperatorIntegrationAsync(request.OperatorId, cancellationToken);

        var result = await _jotformService.GetFormDetailsAsync(request.FormId, request.OperatorId, apiKey, baseUrl, teamId, cancellationToken);
        
        // A null result from the service is returned as is, and the operator lookup is skipped. If
        // the operator no longer exists, OperatorName keeps whatever the service set.
        if (result != null)
        {
            var operatorEntity = await _operatorRepository.GetByIdAsync(request.OperatorId, cancellationToken);
            if (operatorEntity != null)
            {
                result.OperatorName = operatorEntity.Name;
            }
        }

        return result;
    }

    /// <summary>
    /// The integration is scoped by both operator and tenant, so the same operator ID under another
    /// tenant finds nothing.
    /// </summary>
    private async Task<(string? apiKey, string baseUrl, string? teamId)> GetOperatorIntegrationAsync(Guid operatorId, CancellationToken cancellationToken)
    {
        var integration = await _integrationRepository.FirstOrDefaultAsync(
            new GetActiveJotformIntegrationByOperatorSpecification(operatorId, _currentUser.GetTenant()), cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException($"No active Jotform integration found for operator {operatorId}. Please create a Jotform integration first.");
        }

        var apiKey = _encryptionService.Decrypt(integration.EncryptedApiKey);
        // A blank or whitespace-only team ID becomes null, and any other value is trimmed, so "
        // 123 " is sent as "123".
        var teamId = string.IsNullOrWhiteSpace(integration.TeamId) ? null : integration.TeamId.Trim();

        return (apiKey, integration.BaseUrl, teamId);
    }
}
