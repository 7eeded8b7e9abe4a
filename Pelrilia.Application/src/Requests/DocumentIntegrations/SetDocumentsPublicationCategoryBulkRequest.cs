/*
 * Defines the bulk request that sets or clears one publication category on up to 1000 synced
 * documents, its validator, and its handler. The handler loads every document for the tenant and
 * demands that all ids are found. Callers with an operator claim must own every integration
 * involved. A category must belong to the same integration as all the documents. Each document is
 * saved one at a time, and one notice lists only the documents whose category really changed.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Application.Requests.Publication.PublicationCategories;
using Pelrilia.Core.Domain.Schema;
using FluentValidation;
using MediatR;
using System.ComponentModel.DataAnnotations;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetDocumentsPublicationCategoryBulkRequest : IRequest<int>
{
  public Guid? PublicationCategoryId { get; set; }
  public List<Guid> DocumentIds { get; set; } = new List<Guid>();
}

/// <summary>
/// The rules require a non-null, non-empty list with no repeated ids and at most 1000 entries. For
/// example, the ids [a, b, a] fail the uniqueness rule.
/// </summary>
public class SetDocumentsPublicationCategoryBulkRequestValidator : CustomValidator<SetDocumentsPublicationCategoryBulkRequest>
{
  public SetDocumentsPublicationCategoryBulkRequestValidator()
  {
    _ = RuleFor(x => x.DocumentIds)
            .NotNull()
            .Must(list => list.Count > 0)
            .WithMessage("At least one document ID must be provided.");

    _ = RuleFor(x => x.DocumentIds)
            .Must(list => list.Distinct().Count() == list.Count)
            .WithMessage("Document IDs must be unique.");

    _ = RuleFor(x => x.DocumentIds.Count)
            .LessThanOrEqualTo(1000)
            .WithMessage("You can update at most 1000 documents in a single request.");
  }
}

public class SetDocumentsPublicationCategoryBulkRequestHandler : IRequestHandler<SetDocumentsPublicationCategoryBulkRequest, int>
{
  private readonly IRepository<SyncedDocument> _documentRepository;
  private readonly IReadRepository<PublicationCategory> _publicationCategoryRepository;
  private readonly IReadRepository<DocumentIntegration> _integrationRepository;
  private readonly ICurrentUser _currentUser;
  private readonly IDocumentSyncNotificationService _documentSyncNotificationService;

  public SetDocumentsPublicationCategoryBulkRequestHandler(
      IRepository<SyncedDocument> documentRepository,
      IReadRepository<PublicationCategory> publicationCategoryRepository,
      IReadRepository<DocumentIntegration> integrationRepository,
      ICurrentUser currentUser,
      IDocumentSyncNotificationService documentSyncNotificationService)
  {
    _documentRepository = documentRepository;
    _publicationCategoryRepository = publicationCategoryRepository;
    _integrationRepository = integrationRepository;
    _currentUser = currentUser;
    _documentSyncNotificationService = documentSyncNotificationService;
  }

  public async Task<int> Handle(SetDocumentsPublicationCategoryBulkRequest request, CancellationToken cancellationToken)
  {
    var tenantId = _currentUser.GetTenant();

    var documentsSpec = new GetSyncedDocumentsByIdsSpecification(request.DocumentIds, tenantId);
    var documents = await _documentRepository.ListAsync(documentsSpec, cancellationToken);

    // The loaded count is compared with the distinct id count, so any id that is missing or
    // belongs to another tenant fails the whole request. For example, 5 ids with 4 found throws
    // NotFoundException and nothing is updated.
    if (documents.Count != request.DocumentIds.Distinct().Count())
      throw new NotFoundException("One or more documents were not found or are not accessible.");

    var operatorIdClaim = _currentUser.GetOperatorId();
    if (!string.IsNullOrEmpty(operatorIdClaim))
    {
      // Guid.Parse throws FormatException if the claim is not a valid Guid.
      var currentOperatorId = Guid.Parse(operatorIdClaim);
      // Each distinct integration is fetched once, so 1000 documents in 2 integrations need 2
      // lookups. A single unowned or missing integration rejects the whole batch.
      var integrationIds = documents.Select(d => d.IntegrationId).Distinct().ToList();
      foreach (var integrationId in integrationIds)
      {
        var integration = await _integrationRepository.GetByIdAsync(integrationId, cancellationToken);
        if (integration == null || integration.OperatorId != currentOperatorId)
          throw new UnauthorizedException("You do not have access to one or more of the specified documents.");
      }
    }

    // This stays Guid.Empty when the category is cleared, and it is read only when a category is
    // given.
    Guid resolvedOperatorId = default;
    if (request.PublicationCategoryId.HasValue)
    {
      var categorySpec = new GetPublicationCategoryByIdSpecification(request.PublicationCategoryId.Value, tenantId);
      var category = await _publicationCategoryRepository.FirstOrDefaultAsync(categorySpec, cancellationToken)
          ?? throw new NotFoundException("Publication category not found.");

      // With a category, every document must share the category's integration, so a mixed batch is
      // refused as a conflict.
      if (documents.Any(d => d.IntegrationId != category.IntegrationId))
        throw new ConflictException("All documents must belong to the same integration as the publication category.");

      resolvedOperatorId = category.OperatorId;
    }

    var changedDocumentIds = new List<Guid>();
    if (request.PublicationCategoryId.HasValue)
    {
      // Changed ids are collected before the documents are changed, because afterwards every
      // document would match the new category.
      changedDocumentIds = documents
          .Where(d => d.PublicationCategoryId != request.PublicationCategoryId.Value)
          .Select(d => d.Id)
          .ToList();
    }

    // Every loaded document gets an UpdateAsync, even when its category is already the target, and
    // each update is a separate repository call.
    foreach (var document in documents)
    {
      document.SetPublicationCategory(request.PublicationCategoryId);
      await _documentRepository.UpdateAsync(document, cancellationToken);
    }

    if (request.PublicationCategoryId.HasValue && changedDocumentIds.Count > 0)
    {
      await _documentSyncNotificationService.NotifyDocumentCategoryChangedAsync(
          tenantId,
          resolvedOperatorId,
          request.PublicationCategoryId.Value,
          changedDocumentIds,
          cancellationToken).ConfigureAwait(false);
    }

    // The result counts every matched document, not only the changed ones, so 10 documents with 3
    // changes returns 10.
    return documents.Count;
  }
}
