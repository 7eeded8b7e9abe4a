/*
 * Sets or clears the publication category of one synced document and sends a change notification
 * when a category is assigned. The document is loaded with its integration, which is used for the
 * operator check and as the notification's operator. The tenant and operator checks must pass
 * before the category is checked or anything is saved.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Requests.Mobile;
using Pelrilia.Application.Requests.Publication.PublicationCategories;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class SetDocumentPublicationCategoryRequestHandler : IRequestHandler<SetDocumentPublicationCategoryRequest, Guid>
{
  private readonly IRepository<SyncedDocument> _documentRepository;
  private readonly ICurrentUser _currentUser;
  private readonly IReadRepository<PublicationCategory> _publicationCategoryRepository;
  private readonly IDocumentSyncNotificationService _documentSyncNotificationService;

  public SetDocumentPublicationCategoryRequestHandler(
      IRepository<SyncedDocument> documentRepository,
      ICurrentUser currentUser,
      IReadRepository<PublicationCategory> publicationCategoryRepository,
      IDocumentSyncNotificationService documentSyncNotificationService)
  {
    _documentRepository = documentRepository;
    _currentUser = currentUser;
    _publicationCategoryRepository = publicationCategoryRepository;
    _documentSyncNotificationService = documentSyncNotificationService;
  }

  public async Task<Guid> Handle(SetDocumentPublicationCategoryRequest request, CancellationToken cancellationToken)
  {
    var documentSpec = new GetSyncedDocumentWithIntegrationSpecification(request.DocumentId);
    var document = await _documentRepository.FirstOrDefaultAsync(documentSpec, cancellationToken)
        ?? throw new NotFoundException("Document not found.");

    // A document from another tenant is refused as unauthorized, not as not found.
    if (document.TenantId != _currentUser.GetTenant())
      throw new UnauthorizedException("You do not have access to this document.");

    // An empty or missing operator claim means no operator limit. Otherwise the claim is compared
    // as text with the Guid's default string form, so a claim in any other format is refused.
    var operatorIdClaim = _currentUser.GetOperatorId();
    if (!string.IsNullOrEmpty(operatorIdClaim) && document.Integration.OperatorId.ToString() != operatorIdClaim)
      throw new UnauthorizedException("You do not have access to this document.");

    // A null PublicationCategoryId clears the category and skips all category checks.
    if (request.PublicationCategoryId.HasValue)
    {
      var categorySpec = new GetPublicationCategoryByIdSpecification(request.PublicationCategoryId.Value, _currentUser.GetTenant());
      var category = await _publicationCategoryRepository.FirstOrDefaultAsync(categorySpec, cancellationToken)
          ?? throw new NotFoundException("Publication category not found.");

      if (category.IntegrationId != document.IntegrationId)
        throw new ConflictException("Publication category does not belong to the same integration as the document.");
    }

    // The old value is read before SetPublicationCategory changes the document, because the
    // notification decision below needs it.
    var previousCategoryId = document.PublicationCategoryId;
    document.SetPublicationCategory(request.PublicationCategoryId);
    await _documentRepository.UpdateAsync(document, cancellationToken);

    // A notice goes out only when a non-null category differs from the old one. For example, null
    // to X sends one, X to X sends none, and X to null sends none because clearing is never
    // announced.
    if (request.PublicationCategoryId.HasValue
        && previousCategoryId != request.PublicationCategoryId.Value)
    {
      await _documentSyncNotificationService.NotifyDocumentCategoryChangedAsync(
          _currentUser.GetTenant(),
          document.Integration.OperatorId,
          request.PublicationCategoryId.Value,
          new List<Guid> { document.Id },
          cancellationToken).ConfigureAwait(false);
    }

    return document.Id;
  }
}
