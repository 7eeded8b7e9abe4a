/*
 * Turns mobile access on or off for one synced document and returns the document's id. The handler
 * loads the document with its integration and throws when it is missing. It then refuses callers
 * from another tenant or, when the caller has an operator id, from another operator. Only then is
 * the flag applied through the document's own method and saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Core.Domain.Schema;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Pelrilia.Application.Requests.Mobile;

/// <summary>
/// Request to enable/disable a document for mobile access (admin/manager only)
/// </summary>
public class SetDocumentMobileEnabledRequest(Guid documentId, bool isEnabledForMobile) : IRequest<Guid>
{
    public Guid DocumentId { get; set; } = documentId;
    public bool IsEnabledForMobile { get; set; } = isEnabledForMobile;
}

/// <summary>
/// Handler for setting document mobile access
/// </summary>
public class SetDocumentMobileEnabledRequestHandler : IRequestHandler<SetDocumentMobileEnabledRequest, Guid>
{
    /// <summary>
    /// Writable, unlike the favorite handler's document repository, because this handler changes
    /// the document itself.
    /// </summary>
    private readonly IRepository<SyncedDocument> _documentRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<SetDocumentMobileEnabledRequestHandler> _logger;

    public SetDocumentMobileEnabledRequestHandler(
        IRepository<SyncedDocument> documentRepository,
        ICurrentUser currentUser,
        ILogger<SetDocumentMobileEnabledRequestHandler> logger)
    {
        _documentRepository = documentRepository;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Guid> Handle(SetDocumentMobileEnabledRequest request, CancellationToken cancellationToken)
    {
        var operatorId = _currentUser.GetOperatorId();

        // Verify document exists
        var documentSpec = new GetSyncedDocumentWithIntegrationSpecification(request.DocumentId);
        var document = await _documentRepository.FirstOrDefaultAsync(documentSpec, cancellationToken);

        if (document == null)
        {
            throw new NotFoundException("Document not found");
        }

        // Verify document belongs to user's tenant and operator
        if (document.TenantId != _currentUser.GetTenant())
        {
            // The tenant check runs for every caller, before the operator check.
            throw new UnauthorizedException("You do not have access to this document");
        }

        // A null or empty operator id skips the operator comparison, leaving the tenant match as
        // the only ownership check.
        if (!string.IsNullOrEmpty(operatorId))
        {
            if (document.Integration.OperatorId.ToString() != operatorId)
            {
                throw new UnauthorizedException("You do not have access to this document");
            }
        }

        // Update mobile access
        document.SetEnabledForMobile(request.IsEnabledForMobile);
        // No per-user allowed-document list is consulted here, unlike in the favorite handler.
        await _documentRepository.UpdateAsync(document, cancellationToken);

        _logger.LogInformation(
            "Document {DocumentId} mobile access set to {IsEnabled}",
            request.DocumentId,
            request.IsEnabledForMobile);

        // Returns the document's own id, which matches the requested one once the document is
        // found.
        return document.Id;
    }
}
