/*
 * MediatR request carrying a sync log Id; its handler returns a Guid.
 */
using MediatR;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class ResumeDocumentSyncRequest : IRequest<Guid>
{
    public Guid SyncLogId { get; set; }
}
