/*
 * Updates a publication category's name, active flag and default flag. When the category becomes
 * the default, the handler unsets the other defaults with the same tenant, operator and
 * integration. The validator limits the name's length and rejects angle brackets. The handler
 * loads the category by id within the caller's tenant and requires non-Admin callers to belong to
 * its operator. It saves the change and only afterwards clears the other defaults, using the
 * exclude id so the category just saved stays untouched.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using System.Text.Json.Serialization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;

namespace Pelrilia.Application.Requests.Publication.PublicationCategories
{
    public class UpdatePublicationCategoryRequest : IRequest<Guid>
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = null!;
        public bool IsActive { get; set; }
        public bool IsDefault { get; set; }
    }

    public class UpdatePublicationCategoryRequestValidator : CustomValidator<UpdatePublicationCategoryRequest>
    {
        public UpdatePublicationCategoryRequestValidator()
        {
            RuleFor(x => x.Id)
                .NotEmpty()
                .WithMessage("Publication category ID is required.");

            RuleFor(x => x.Name)
                .NotEmpty()
                .MaximumLength(200)
                .WithMessage("Name is required and must be less than 200 characters.");

            RuleFor(x => x.Name)
                .Must(name => !ContainsHtmlTags(name))
                .WithMessage("Name cannot contain HTML tags.");
        }

        /// <summary>
        /// Any single angle bracket counts, so "a &lt; b" is rejected. Null or empty returns false
        /// and is left to the NotEmpty rule.
        /// </summary>
        private static bool ContainsHtmlTags(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value.Contains('<') || value.Contains('>');
        }
    }

    public class UpdatePublicationCategoryRequestHandler 
        : IRequestHandler<UpdatePublicationCategoryRequest, Guid>
    {
        private readonly IRepository<PublicationCategory> _repository;
        private readonly ICurrentUser _currentUser;
        private readonly IStringLocalizer<UpdatePublicationCategoryRequestHandler> _localizer;

        public UpdatePublicationCategoryRequestHandler(
            IRepository<PublicationCategory> repository, 
            ICurrentUser currentUser,
            IStringLocalizer<UpdatePublicationCategoryRequestHandler> localizer)
        {
            _repository = repository;
            _currentUser = currentUser;
            _localizer = localizer;
        }

        public async Task<Guid> Handle(
            UpdatePublicationCategoryRequest request, 
            CancellationToken cancellationToken)
        {
            var tenantId = _currentUser.GetTenant();
            var spec = new GetPublicationCategoryByIdSpecification(request.Id, tenantId);
            var category = await _repository.FirstOrDefaultAsync(spec, cancellationToken)
                ?? throw new NotFoundException(_localizer["Publication category not found."]);

            // When the caller has a non-blank tenant, the loaded category must carry that tenant;
            // a blank tenant skips this comparison.
            if (!string.IsNullOrWhiteSpace(tenantId) && category.TenantId != tenantId)
            {
                throw new UnauthorizedException(_localizer["Access denied."]);
            }

            // Non-Admin callers need an operator claim that parses as a GUID and equals the
            // category's operator. A missing or malformed claim and a mismatch both throw
            // UnauthorizedException.
            if (!_currentUser.IsInRole("Admin"))
            {
                var currentOperatorId = _currentUser.GetOperatorId();
                if (string.IsNullOrWhiteSpace(currentOperatorId) || !Guid.TryParse(currentOperatorId, out var operatorId))
                {
                    throw new UnauthorizedException(_localizer["Operator ID not found."]);
                }

                if (category.OperatorId != operatorId)
                {
                    throw new UnauthorizedException(_localizer["Access denied."]);
                }
            }

            category.Update(request.Name, request.IsActive, request.IsDefault);
            await _repository.UpdateAsync(category, cancellationToken);

            // Only promotion to default affects other categories. Setting IsDefault to false
            // leaves them unchanged, so the scope may end up with no default.
            if (request.IsDefault)
            {
                // This runs after the save. Passing category.Id as the excluded id keeps the newly
                // promoted category from being unset.
                await ClearOtherDefaultsAsync(
                    category.OperatorId, 
                    category.IntegrationId, 
                    category.Id, 
                    tenantId, 
                    cancellationToken);
            }

            return category.Id;
        }

        /// <summary>
        /// Loads every other default in the same tenant, operator and integration. Each one goes to
        /// Update with only isDefault set to false, then to UpdateAsync one at a time. When none
        /// are found, the loop does nothing.
        /// </summary>
        private async Task ClearOtherDefaultsAsync(
            Guid operatorId, 
            Guid integrationId, 
            Guid currentId, 
            string tenantId, 
            CancellationToken cancellationToken)
        {
            var spec = new GetOtherDefaultPublicationCategoriesSpecification(
                tenantId, operatorId, integrationId, currentId);
            
            var otherDefaults = await _repository.ListAsync(spec, cancellationToken);

            foreach (var cat in otherDefaults)
            {
                cat.Update(isDefault: false);
                await _repository.UpdateAsync(cat, cancellationToken);
            }
        }
    }
}
