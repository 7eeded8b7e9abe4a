/*
 * Lists a page of publication categories with optional filters and, when a role is given, a
 * per-category document count for that role. The validator bounds paging and rejects empty GUIDs.
 * The handler settles which operator may be listed and checks the role against that operator and
 * the caller. It then runs one specification for both the page and the total count, maps the rows
 * to DTOs and fills the counts from a single batch lookup. The specification applies tenant,
 * filters, includes, name ordering and Skip/Take paging.
 */
using Ardalis.Specification;
using FluentValidation;
using Mapster;
using MediatR;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories
{
    public class GetPublicationCategoriesRequest : PaginationFilter, IRequest<PaginationResponse<PublicationCategoryDto>>
    {
        public Guid? OperatorId { get; set; }
        public Guid? IntegrationId { get; set; }
        public string? SearchTerm { get; set; }
        public bool? IsActive { get; set; }

        /// <summary>
        /// When set, each row includes <see cref="PublicationCategoryDto.TotalDocumentsForRole"/> for that role (same operator and tenant).
        /// </summary>
        public string? RoleId { get; set; }
    }

    public class GetPublicationCategoriesRequestValidator : CustomValidator<GetPublicationCategoriesRequest>
    {
        public GetPublicationCategoriesRequestValidator()
        {
            RuleFor(x => x.OperatorId)
                .Must(id => !id.HasValue || id.Value != Guid.Empty)
                .WithMessage("Operator ID must be a valid GUID if provided.");

            RuleFor(x => x.IntegrationId)
                .Must(id => !id.HasValue || id.Value != Guid.Empty)
                .WithMessage("Integration ID must be a valid GUID if provided.");

            RuleFor(x => x.PageNumber)
                .GreaterThanOrEqualTo(1);

            RuleFor(x => x.PageSize)
                .GreaterThanOrEqualTo(1)
                .LessThanOrEqualTo(100);

            // RoleId length is checked only when a value is sent; null or empty skips the rule.
            RuleFor(x => x.RoleId)
                .MaximumLength(450)
                .When(x => !string.IsNullOrEmpty(x.RoleId));
        }
    }

    public class GetPublicationCategoriesRequestHandler 
        : IRequestHandler<GetPublicationCategoriesRequest, PaginationResponse<PublicationCategoryDto>>
    {
        private readonly IReadRepository<PublicationCategory> _repository;
        private readonly ICurrentUser _currentUser;
        private readonly IUserService _userService;
        private readonly IPublicationCategoryRoleDocumentCountService _roleDocumentCounts;

        public GetPublicationCategoriesRequestHandler(
            IReadRepository<PublicationCategory> repository,
            ICurrentUser currentUser,
            IUserService userService,
            IPublicationCategoryRoleDocumentCountService roleDocumentCounts)
        {
            _repository = repository;
            _currentUser = currentUser;
            _userService = userService;
            _roleDocumentCounts = roleDocumentCounts;
        }

        public async Task<PaginationResponse<PublicationCategoryDto>> Handle(
            GetPublicationCategoriesRequest request, 
            CancellationToken cancellationToken)
        {
            // Only a missing operator id falls back to the caller's operator; an id the caller
            // sends must be the caller's own operator unless the caller is Admin. Guid.Parse throws
            // if the claim holds text that is not a GUID.
            var currentOperatorId = _currentUser.GetOperatorId();
            if (!request.OperatorId.HasValue)
            {
                if (!string.IsNullOrEmpty(currentOperatorId))
                {
                    request.OperatorId = Guid.Parse(currentOperatorId);
                }
            }
            else if (!_currentUser.IsInRole("Admin")
                && (!Guid.TryParse(currentOperatorId, out var callerOperatorId) || callerOperatorId != request.OperatorId.Value))
            {
                throw new ForbiddenException("You cannot list categories for this operator.");
            }

            // A missing tenant becomes an empty string, so the specification always receives a
            // non-null tenant to compare.
            var tenantId = _currentUser.GetTenant() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(request.RoleId))
            {
                // By this point OperatorId is the caller's operator, one an Admin chose, or null
                // when neither the request nor the claim gave one. Role counts need a concrete
                // operator.
                if (!request.OperatorId.HasValue || request.OperatorId.Value == Guid.Empty)
                {
                    throw new CustomException(
                        "OperatorId is required when roleId is provided.",
                        null,
                        global::System.Net.HttpStatusCode.BadRequest);
                }

                // The role's operator is nullable, and a role with no operator passes the next
                // check for any operator.
                var (exists, roleOperatorId) = await _userService.GetIdentityRoleMetadataAsync(request.RoleId, cancellationToken);
                if (!exists)
                {
                    throw new NotFoundException("Role not found.");
                }

                if (roleOperatorId.HasValue && roleOperatorId.Value != request.OperatorId.Value)
                {
                    throw new ForbiddenException("Role does not belong to this operator.");
                }

                // Admin and Operator callers may request counts for any role that passed the
                // checks above. Any other caller must hold that exact role with Enabled set.
                if (!_currentUser.IsInRole("Admin") && !_currentUser.IsInRole("Operator"))
                {
                    var callerRoles = await _userService.GetRolesAsync(_currentUser.GetUserId().ToString(), cancellationToken);
                    if (!callerRoles.Exists(r => r.RoleId == request.RoleId && r.Enabled))
                    {
                        throw new ForbiddenException("You cannot list document counts for this role.");
                    }
                }
            }

            var spec = new GetPublicationCategoriesSpecification(request, tenantId);
            
            // The list and the count share one specification, so the total reflects the same
            // tenant and filters as the page.
            var categories = await _repository.ListAsync(spec, cancellationToken);
            var totalCount = await _repository.CountAsync(spec, cancellationToken);

            var dtos = categories.Adapt<List<PublicationCategoryDto>>();

            // Counts are fetched in one call for only the ids on this page; an empty page skips
            // the call.
            if (!string.IsNullOrWhiteSpace(request.RoleId) && dtos.Count > 0)
            {
                var ids = dtos.Select(d => d.Id).ToList();
                // The null-forgiving operator relies on the RoleId branch above, which has already
                // thrown if OperatorId was missing.
                var countByCategory = await _roleDocumentCounts.GetDocumentCountsByCategoryAsync(
                    request.OperatorId!.Value,
                    request.RoleId,
                    ids,
                    tenantId,
                    cancellationToken);

                foreach (var dto in dtos)
                {
                    // Categories missing from the returned dictionary show 0.
                    dto.TotalDocumentsForRole = countByCategory.TryGetValue(dto.Id, out var n) ? n : 0;
                }
            }
            
            return new PaginationResponse<PublicationCategoryDto>(
                dtos, totalCount, request.PageNumber, request.PageSize);
        }
    }

    public class GetPublicationCategoriesSpecification : Specification<PublicationCategory>
    {
        public GetPublicationCategoriesSpecification(
            GetPublicationCategoriesRequest request, 
            string tenantId)
        {
            Query.Where(c => c.TenantId == tenantId);

            if (request.OperatorId.HasValue && request.OperatorId != Guid.Empty)
            {
                Query.Where(c => c.OperatorId == request.OperatorId.Value);
            }

            if (request.IntegrationId.HasValue && request.IntegrationId != Guid.Empty)
            {
                Query.Where(c => c.IntegrationId == request.IntegrationId.Value);
            }

            if (request.IsActive.HasValue)
            {
                Query.Where(c => c.IsActive == request.IsActive.Value);
            }

            // Both sides are lowercased, so this is a case-insensitive substring match: a term of
            // "News" matches the name "Daily NEWS".
            if (!string.IsNullOrEmpty(request.SearchTerm))
            {
                var searchTerm = request.SearchTerm.ToLower();
                Query.Where(c => c.Name.ToLower().Contains(searchTerm));
            }

            Query.Include(c => c.Operator);

            Query.Include(c => c.Integration);

            Query.OrderBy(c => c.Name);

            // PageNumber starts at 1. For example, page 3 with a size of 20 skips 40 rows and
            // takes the next 20. The validator keeps the size between 1 and 100.
            Query.Skip((request.PageNumber - 1) * request.PageSize)
                 .Take(request.PageSize);
        }
    }
}
