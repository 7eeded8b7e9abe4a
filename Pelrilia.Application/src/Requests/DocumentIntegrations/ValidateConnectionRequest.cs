/*
 * Carries the provider name, base URL and optional username, password or API key for a connection
 * check.
 */
using Pelrilia.Application.Common.Interfaces;
using MediatR;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

public class ValidateConnectionRequest : IRequest<ConnectionValidationResult>
{
  public string Provider { get; set; } = null!;
  public string BaseUrl { get; set; } = null!;
  public string? Username { get; set; }
  public string? Password { get; set; }
  public string? ApiKey { get; set; }
}
