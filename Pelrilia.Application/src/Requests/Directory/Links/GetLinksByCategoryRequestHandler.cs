/*
 * Lists one operator's links within a single category. The validator requires an OperatorId and a
 * Category of at most 100 characters. The handler builds LinksByCategorySpecification from the
 * caller's tenant and the request values, loads the matching links through the read-only
 * repository and maps them to DTOs with Mapster.
 */
using FluentValidation;
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Specification;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.Links;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public class GetLinksByCategoryRequestValidator : CustomValidator<GetLinksByCategoryRequest>
{
    public GetLinksByCategoryRequestValidator()
    {
        RuleFor(x => x.OperatorId)
            .NotEmpty().WithMessage("Operator ID is required.");

        // The category must match exactly in the specification, so this limit bounds the value
        // that is compared.
        RuleFor(x => x.Category)
            .NotEmpty().WithMessage("Category is required.")
            .MaximumLength(100);
    }
}

public class GetLinksByCategoryRequestHandler : IRequestHandler<GetLinksByCategoryRequest, List<OperatorLinkDto>>
{
    private readonly IReadRepository<OperatorLink> _repository;
    private readonly ICurrentUser _currentUser;

    public GetLinksByCategoryRequestHandler(IReadRepository<OperatorLink> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<List<OperatorLinkDto>> Handle(GetLinksByCategoryRequest request, CancellationToken cancellationToken)
    {
        var tenantId = _currentUser.GetTenant();
        var spec = new LinksByCategorySpecification(tenantId, request.OperatorId, request.Category);
        // When nothing matches, this yields an empty list, which maps to an empty DTO list rather
        // than an error.
        var links = await _repository.ListAsync(spec, cancellationToken);

        return links.Adapt<List<OperatorLinkDto>>();
    }
}

/// <summary>
/// Unlike LatestOperatorLinkSpecification, the tenant id is always part of the filter here, even
/// when it is empty.
/// </summary>
public class LinksByCategorySpecification : Specification<OperatorLink>
{
    public LinksByCategorySpecification(string tenantId, Guid operatorId, string category)
    {
        // Title breaks ties in SortOrder; for example, two links that both have SortOrder 2 come
        // out in alphabetical order of their titles.
        Query.Where(l => l.TenantId == tenantId && l.OperatorId == operatorId && l.Category == category)
             .OrderBy(l => l.SortOrder)
             .ThenBy(l => l.Title);
    }
}
