using System;
using MediatR;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Requests.DocumentIntegrations;

/// <summary>
/// Request to validate an existing DocumentIntegration configuration.
/// </summary>
public class ValidateExistingIntegrationRequest : IRequest<ConnectionValidationResult>
{
    /// <summary>
    /// An empty Guid is not rejected here; it just finds no integration and yields NOT_FOUND.
    /// </summary>
    public Guid IntegrationId { get; set; }
}
