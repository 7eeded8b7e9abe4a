/*
 * Fetches one publication category by id within the caller's tenant, with its operator and
 * integration loaded, and returns it as a DTO. The validator rejects an empty GUID id. A miss
 * throws a localized NotFoundException instead of returning null. The update handler reuses the
 * same specification to load the entity it changes.
 */
using FluentValidation;
using Ardalis.Specification;
using Mapster;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories
{
    public class GetPublicationCategoryByIdRequest : IRequest<PublicationCategoryDto>
    {
        public Guid Id { get; set; }

        public GetPublicationCategoryByIdRequest(Guid id)
        {
            Id = id;
        }
    }

    public class GetPublicationCategoryByIdRequestValidator : CustomValidator<GetPublicationCategoryByIdRequest>
    {
        public GetPublicationCategoryByIdRequestValidator()
        {
            RuleFor(x => x.Id)
                .NotEmpty()
                .WithMessage("Publication category ID is required.");
        }
    }

    public class GetPublicationCategoryByIdRequestHandler 
        : IRequestHandler<GetPublicationCategoryByIdRequest, PublicationCategoryDto>
    {
        private readonly IReadRepository<PublicationCategory> _repository;
        private readonly ICurrentUser _currentUser;
        private readonly IStringLocalizer<GetPublicationCategoryByIdRequestHandler> _localizer;

        public GetPublicationCategoryByIdRequestHandler(
            IReadRepository<PublicationCategory> repository, 
            ICurrentUser currentUser,
            IStringLocalizer<GetPublicationCategoryByIdRequestHandler> localizer)
        {
            _repository = repository;
            _currentUser = currentUser;
            _localizer = localizer;
        }

        public async Task<PublicationCategoryDto> Handle(
            GetPublicationCategoryByIdRequest request, 
            CancellationToken cancellationToken)
        {
            // The tenant is part of the lookup key, so a category belonging to another tenant is
            // reported as not found rather than forbidden.
            var tenantId = _currentUser.GetTenant();
            var spec = new GetPublicationCategoryByIdSpecification(request.Id, tenantId);
            
            var category = await _repository.FirstOrDefaultAsync(spec, cancellationToken)
                ?? throw new NotFoundException(_localizer["Publication category not found."]);

            return category.Adapt<PublicationCategoryDto>();
        }
    }

    public class GetPublicationCategoryByIdSpecification : Specification<PublicationCategory>, ISingleResultSpecification<PublicationCategory>
    {
        public GetPublicationCategoryByIdSpecification(Guid id, string tenantId)
        {
            // Id and tenant must both match. The includes load the Operator and Integration
            // navigations so the mapped DTO can draw on them.
            Query.Where(c => c.Id == id && c.TenantId == tenantId);
            Query.Include(c => c.Operator);
            Query.Include(c => c.Integration);
        }
    }
}
