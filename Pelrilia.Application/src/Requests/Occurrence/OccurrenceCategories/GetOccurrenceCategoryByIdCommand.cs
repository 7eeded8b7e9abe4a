/*
 * Returns one occurrence category as a DTO. The handler looks the category up by Id within the
 * current tenant and throws not found if it is absent. Admins are then let through. Other users
 * need an operator claim that parses as a GUID and equals the category's operator. The lookup
 * specification loads the parent before the entity is mapped.
 */
using MediatR;
using Mapster;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceCategories;

/// <summary>
/// The Id comes through the constructor; the validator below rejects Guid.Empty.
/// </summary>
public class GetOccurrenceCategoryByIdRequest : IRequest<OccurrenceCategoryDto>
{
    public Guid Id { get; set; }

    public GetOccurrenceCategoryByIdRequest(Guid id)
    {
        Id = id;
    }
}

public class GetOccurrenceCategoryByIdRequestValidator : CustomValidator<GetOccurrenceCategoryByIdRequest>
{
    public GetOccurrenceCategoryByIdRequestValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("Occurrence category ID is required.");
    }
}

public class GetOccurrenceCategoryByIdRequestHandler : IRequestHandler<GetOccurrenceCategoryByIdRequest, OccurrenceCategoryDto>
{
    private readonly IReadRepository<OccurrenceCategory> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<GetOccurrenceCategoryByIdRequestHandler> _localizer;

    public GetOccurrenceCategoryByIdRequestHandler(
        IReadRepository<OccurrenceCategory> repository,
        ICurrentUser currentUser,
        IStringLocalizer<GetOccurrenceCategoryByIdRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _localizer = localizer;
    }

    public async Task<OccurrenceCategoryDto> Handle(GetOccurrenceCategoryByIdRequest request, CancellationToken cancellationToken)
    {
        // Get tenant ID from current user
        var tenantId = _currentUser.GetTenant();
        
        var spec = new GetOccurrenceCategoryByIdSpecification(request.Id, tenantId);
        // The lookup is limited to the tenant, so a category from another tenant gets not found
        // rather than access denied.
        var category = await _repository.FirstOrDefaultAsync(spec, cancellationToken);

        if (category == null)
        {
            throw new NotFoundException(_localizer["Occurrence category not found."]);
        }

        // Authorization check: validate category belongs to current operator (if not admin)
        if (!_currentUser.IsInRole("Admin"))
        {
            var currentUserOperatorId = _currentUser.GetOperatorId();
            // A missing, blank or non-GUID claim is rejected as unauthorized, not treated as
            // unrestricted.
            if (string.IsNullOrWhiteSpace(currentUserOperatorId) || !Guid.TryParse(currentUserOperatorId, out var operatorId))
            {
                throw new UnauthorizedException(_localizer["Operator ID not found."]);
            }

            // The category's operator must match the claim exactly, or the caller gets access
            // denied.
            if (category.OperatorId != operatorId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }
        }

        // Mapster maps the entity, with its loaded parent, to the DTO.
        return category.Adapt<OccurrenceCategoryDto>();
    }
}
