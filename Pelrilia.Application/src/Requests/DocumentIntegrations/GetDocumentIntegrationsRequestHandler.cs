/*
 * Lists document integrations one page at a time, filtered by operator, search text, active flag,
 * provider and tenant. The operator filter is decided first, from the caller's role and the
 * request. One specification is then used both to list and to count. The listed entities are
 * mapped to DTOs, and each DTO gets its operator's name copied from the matching entity.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class GetDocumentIntegrationsRequestHandler : IRequestHandler<GetDocumentIntegrationsRequest, PaginationResponse<DocumentIntegrationDto>>
{
    private readonly IReadRepository<DocumentIntegration> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public GetDocumentIntegrationsRequestHandler(
        IReadRepository<DocumentIntegration> repository,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task<PaginationResponse<DocumentIntegrationDto>> Handle(GetDocumentIntegrationsRequest request, CancellationToken cancellationToken)
    {
        var operatorId = request.OperatorId;

        // A non-admin asking for another operator gets an unauthorized error; with no OperatorId
        // given, the filter becomes their own.
        if (!_currentUser.IsInRole("Admin"))
        {
            var ownerOperatorId = await DocumentIntegrationOperatorAccess.ResolveCurrentUserOperatorIdAsync(
                _currentUser,
                _userService,
                cancellationToken);

            if (request.OperatorId.HasValue && request.OperatorId.Value != ownerOperatorId)
                throw new UnauthorizedException("You can only list document integrations for your own operator.");

            operatorId = ownerOperatorId;
        }
        else if (!operatorId.HasValue)
        {
            // An admin who sends no OperatorId falls back to the current user's operator id. It is
            // used only when it is non-empty and parses as a Guid; otherwise the filter stays
            // null.
            var tokenOp = _currentUser.GetOperatorId();
            if (!string.IsNullOrEmpty(tokenOp) && Guid.TryParse(tokenOp, out var fromToken))
                operatorId = fromToken;
        }

        // Get paginated data using specification
        var spec = new GetDocumentIntegrationsSpecification(
            request.PageNumber,
            request.PageSize,
            request.SearchString,
            operatorId,
            request.IsActive,
            request.Provider,
            _currentUser.GetTenant());

        var integrations = await _repository.ListAsync(spec, cancellationToken);
        var totalCount = await _repository.CountAsync(spec, cancellationToken);

        var responseList = integrations.Adapt<List<DocumentIntegrationDto>>();

        // Populate operator name
        foreach (var dto in responseList)
        {
            // Each DTO is matched back to its entity by Id to read the Operator navigation; an
            // integration with no Operator leaves OperatorName null.
            var matchingIntegration = integrations.FirstOrDefault(i => i.Id == dto.Id);
            dto.OperatorName = matchingIntegration?.Operator?.Name;
        }

        return new PaginationResponse<DocumentIntegrationDto>(
            responseList,
            totalCount,
            request.PageNumber,
            request.PageSize);
    }
}
