/*
 * Creates an emergency content entry through the repository and returns its Id. Callers outside
 * the Admin role may only create entries for the operator named in their own operator claim, while
 * admins may use any OperatorId.
 */
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class CreateEmergencyContentRequestHandler : IRequestHandler<CreateEmergencyContentRequest, Guid>
{
    private readonly IRepository<Pelrilia.Domain.Schema.EmergencyContent> _repository;
    private readonly ICurrentUser _currentUser;

    public CreateEmergencyContentRequestHandler(IRepository<Pelrilia.Domain.Schema.EmergencyContent> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<Guid> Handle(CreateEmergencyContentRequest request, CancellationToken cancellationToken)
    {
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdClaim = _currentUser.GetOperatorId();
            // A missing, blank or non-Guid operator claim is rejected before any comparison, so an
            // unparsed claim never reaches the OperatorId check.
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out Guid userOperatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }

            if (request.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }
        }

        // A null Content is stored as an empty string, while Lang and Title are passed on
        // unchanged.
        Pelrilia.Domain.Schema.EmergencyContent entity = new Pelrilia.Domain.Schema.EmergencyContent(request.OperatorId, request.Lang, request.Title, request.Content ?? string.Empty, request.IsActive);
        await _repository.AddAsync(entity, cancellationToken);
        return entity.Id;
    }
}
