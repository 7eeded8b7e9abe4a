/*
 * Requires a non-empty Id before emergency content can be deleted; NotEmpty on a Guid rejects its
 * default value, which then fails with the message below.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class DeleteEmergencyContentRequestValidator : CustomValidator<DeleteEmergencyContentRequest>
{
    public DeleteEmergencyContentRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Emergency content ID is required.");
    }
}
