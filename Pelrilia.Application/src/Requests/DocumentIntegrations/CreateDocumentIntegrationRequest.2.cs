/*
 * Carries the settings for creating a document integration and asks MediatR for the new
 * integration's Guid. Sync defaults to every 60 minutes with auto sync on, and the non-nullable
 * strings hold null through default! until they are assigned.
 */
using MediatR;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class CreateDocumentIntegrationRequest : IRequest<Guid>
{
  public Guid OperatorId { get; set; } = default!;
  public string Name { get; set; } = default!;
  public string Provider { get; set; } = default!;
  public string BaseUrl { get; set; } = default!;

  public string Username { get; set; } = default!;
  public string Password { get; set; } = default!;

  public string? ApiKey { get; set; }
  public string? ProjectId { get; set; }

  public string? BaseFolder { get; set; }
  public string? AllowedFileTypes { get; set; }

  public int SyncIntervalMinutes { get; set; } = 60;
  public bool IsAutoSync { get; set; } = true;
}
