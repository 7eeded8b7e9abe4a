using FluentValidation;
using MediatR;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Directory.Contacts;

/// <summary>
/// Request to get a contact by Id.
/// </summary>
public sealed class GetContactByIdRequest(Guid id) : IRequest<OperatorContactDto>
{
    public Guid Id { get; set; } = id;
}

/// <summary>
/// Validator for GetContactByIdRequest.
/// </summary>
public class GetContactByIdRequestValidator : CustomValidator<GetContactByIdRequest>
{
    public GetContactByIdRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Contact ID is required.");
    }
}
