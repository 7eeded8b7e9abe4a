using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.JotformIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Query to get submissions for a specific Jotform form
/// </summary>
public class GetFormSubmissionsRequest : IRequest<JotformSubmissionsListDto>
{
    /// <summary>
    /// Gets or sets the operator ID
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Gets or sets the Jotform form ID
    /// </summary>
    public string FormId { get; set; } = default!;

    /// <summary>
    /// Gets or sets the offset for pagination
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Gets or sets the limit per page
    /// </summary>
    public int Limit { get; set; } = 100;

    /// <summary>
    /// Gets or sets the filter criteria
    /// </summary>
    public Dictionary<string, string>? Filter { get; set; }

    /// <summary>
    /// Gets or sets the order by field
    /// </summary>
    public string? OrderBy { get; set; }
}

/// <summary>
/// Handler to get submissions from Jotform for a specific form
/// Fetches fresh data from Jotform API without caching
/// </summary>
public class GetFormSubmissionsRequestHandler : IRequestHandler<GetFormSubmissionsRequest, JotformSubmissionsListDto>
{
    private readonly IJotformService _jotformService;
    private readonly IReadRepository<JotformIntegration> _integrationRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ICredentialEncryptionService _encryptionService;

    public GetFormSubmissionsRequestHandler(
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

    public async Task<JotformSubmissionsListDto> Handle(GetFormSubmissionsRequest request, CancellationToken cancellationToken)
    {
        // Get operator-specific API key, base URL, and team ID
        var (apiKey, baseUrl, teamId) = await GetOperatorIntegrationAsync(request.OperatorId, cancellationToken);

        // Fetch from Jotform API (no caching for submissions)
        var result = await _jotformService.GetFormSubmissionsAsync(
            request.FormId,
            request.OperatorId,
            request.Offset,
            request.Limit,
            request.Filter,
            request.OrderBy,
            apiKey,
            baseUrl,
            teamId,
            cancellationToken);

        // Set operator context on each submission
        var op = await _operatorRepository.GetByIdAsync(request.OperatorId, cancellationToken);
        if (op != null)
        {
            foreach (var submission in result.Submissions)
            {
                submission.OperatorId = request.OperatorId;
                submission.OperatorName = op.Name;
            }
        }

        return result;
    }

    /// <summary>
    /// Gets the database-configured API credentials for the operator
    /// </summary>
    private async Task<(string apiKey, string baseUrl, string? teamId)> GetOperatorIntegrationAsync(Guid operatorId, CancellationToken cancellationToken)
    {
        var integration = await _integrationRepository.FirstOrDefaultAsync(
            new GetActiveJotformIntegrationByOperatorSpecification(operatorId, _currentUser.GetTenant()),
            cancellationToken);

        if (integration == null)
        {
            throw new NotFoundException(
                $"No active Jotform integration found for operator {operatorId}. Please create a Jotform integration first.");
        }

        var apiKey = _encryptionService.Decrypt(integration.EncryptedApiKey);
        var teamId = string.IsNullOrWhiteSpace(integration.TeamId) ? null : integration.TeamId.Trim();
        return (apiKey, integration.BaseUrl, teamId);
    }
}
