/*
 * Looks up one operator by id within the current tenant and returns it mapped to OperatorDto,
 * throwing a localized not-found error when no row matches; the validator rejects an empty id.
 */
using Ardalis.Specification;
using Mapster;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;
using Pelrilia.Shared;

namespace Pelrilia.Application.Requests.Operators;

// Get by ID
public class GetOperatorByIdRequestValidator : CustomValidator<GetOperatorByIdRequest>
{
    public GetOperatorByIdRequestValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, the value left when no id is bound.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Operator ID is required.");
    }
}

public class GetOperatorByIdRequestHandler : IRequestHandler<GetOperatorByIdRequest, OperatorDto>
{
    private readonly IReadRepository<Operator> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<GetOperatorByIdRequestHandler> _localizer;

    public GetOperatorByIdRequestHandler(
        IReadRepository<Operator> repository,
        ICurrentUser currentUser,
        IStringLocalizer<GetOperatorByIdRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<OperatorDto> Handle(GetOperatorByIdRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var spec = new OperatorByIdSpecification(request.Id, tenantId);

        // A row that exists but belongs to another tenant also lands here as not found, because
        // the tenant condition is part of the same query.
        var operator_ = await _repository.FirstOrDefaultAsync(spec, cancellationToken)
            ?? throw new NotFoundException(_localizer["Operator not found."]);

        return operator_.Adapt<OperatorDto>();
    }
}

// Specification
public class OperatorByIdSpecification : Specification<Operator>, ISingleResultSpecification<Operator>
{
    /// <summary>
    /// The tenant condition is added only for a non-empty tenant id, and with none the lookup
    /// matches by id alone; the single-result interface is what lets FirstOrDefaultAsync take this
    /// spec.
    /// </summary>
    public OperatorByIdSpecification(Guid id, string tenantId)
    {
        Query.Where(o => o.Id == id);

        if (!string.IsNullOrEmpty(tenantId))
        {
            Query.Where(o => o.TenantId == tenantId);
        }
    }
}
