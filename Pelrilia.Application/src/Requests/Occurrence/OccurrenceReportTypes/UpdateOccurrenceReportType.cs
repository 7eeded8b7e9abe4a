/*
 * Edits an occurrence report type's name, description, active flag and operator. The validator
 * checks required fields and lengths, and rejects '<' or '>' in the text. It also queries the read
 * repository for another record with the same name under the requested operator. The handler then
 * loads the record and applies tenant and operator checks like the toggle handler. It pins callers
 * outside the Admin role to their own operator, then saves.
 */
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Domain.Schema;
using Pelrilia.Application.Common.Persistence;
using MediatR;
using FluentValidation;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.Occurrence.OccurrenceReportTypes;

public class UpdateOccurrenceReportTypeRequest : IRequest<Guid>
{
    public Guid Id { get; set; }
    /// <summary>
    /// For callers outside the Admin role, the handler overwrites this value, so only Admins can
    /// assign a record to a different operator.
    /// </summary>
    public Guid OperatorId { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
}

public class UpdateOccurrenceReportTypeRequestValidator : CustomValidator<UpdateOccurrenceReportTypeRequest>
{
    private readonly IReadRepository<OccurrenceReportType> _repository;

    public UpdateOccurrenceReportTypeRequestValidator(IReadRepository<OccurrenceReportType> repository)
    {
        _repository = repository;

        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("ID is required.");

        RuleFor(x => x.OperatorId)
            .NotEmpty()
            .WithMessage("Operator ID is required.");

        // MaximumLength(100) accepts names of exactly 100 characters.
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(100)
            .WithMessage("Name is required and must be less than 100 characters.");

        RuleFor(x => x.Name)
            .Must(name => !ContainsHtmlTags(name))
            .WithMessage("Name cannot contain HTML tags.");

        // A null or empty Description skips both description rules. Otherwise it may be up to 1000
        // characters inclusive.
        RuleFor(x => x.Description)
            .MaximumLength(1000)
            .WithMessage("Description must be less than 1000 characters.")
            .When(x => !string.IsNullOrEmpty(x.Description));

        RuleFor(x => x.Description)
            .Must(description => !ContainsHtmlTags(description))
            .WithMessage("Description cannot contain HTML tags.")
            .When(x => !string.IsNullOrEmpty(x.Description));

        // Unique constraint: Name + OperatorId (excluding current record)
        RuleFor(x => x)
            .MustAsync(async (request, cancellationToken) =>
            {
                var spec = new OccurrenceReportTypeByNameAndOperatorSpec(request.Name, request.OperatorId);
                var existing = await _repository.FirstOrDefaultAsync(spec, cancellationToken);
                return existing == null || existing.Id == request.Id;
            })
            .WithMessage("An occurrence report type with this name already exists for this operator.");
    }

    /// <summary>
    /// Any '&lt;' or '&gt;' counts, so text like "a &gt; b" is rejected too, not only real tags.
    /// Null or empty text returns false.
    /// </summary>
    private static bool ContainsHtmlTags(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.Contains('<') || value.Contains('>');
    }
}

public class UpdateOccurrenceReportTypeRequestHandler : IRequestHandler<UpdateOccurrenceReportTypeRequest, Guid>
{
    private readonly IRepository<OccurrenceReportType> _repository;
    private readonly ICurrentUser _currentUser;

    public UpdateOccurrenceReportTypeRequestHandler(IRepository<OccurrenceReportType> repository, ICurrentUser currentUser)
    {
        _repository = repository;
        _currentUser = currentUser;
    }

    public async Task<Guid> Handle(UpdateOccurrenceReportTypeRequest request, CancellationToken cancellationToken)
    {
        var reportType = await _repository.GetByIdAsync(request.Id, cancellationToken);
        // A missing record throws NotFoundException before any access check runs.
        _ = reportType ?? throw new NotFoundException("Occurrence Report Type not found");

        // Verify tenant access
        var currentTenant = _currentUser.GetTenant();
        // The tenant comparison only applies when the current user has a non-blank tenant.
        if (!string.IsNullOrWhiteSpace(currentTenant) && reportType.TenantId != currentTenant)
        {
            throw new UnauthorizedException("Access denied.");
        }

        // For non-admin users, ensure they can only update their own operator's types
        if (!_currentUser.IsInRole("Admin"))
        {
            var operatorIdFromJwt = _currentUser.GetOperatorId();
            // A missing or unparsable operator id is treated as unauthorized for callers outside
            // the Admin role.
            if (string.IsNullOrWhiteSpace(operatorIdFromJwt) || !Guid.TryParse(operatorIdFromJwt, out var userOperatorId))
            {
                throw new UnauthorizedException("Operator ID not found.");
            }
            if (reportType.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException("Access denied.");
            }
            // Override request OperatorId with user's operator ID
            request.OperatorId = userOperatorId;
        }

        // All four fields are replaced from the request. IsActive is a non-nullable bool, so it is
        // always written as given.
        reportType.Update(
            name: request.Name,
            description: request.Description,
            isActive: request.IsActive,
            operatorId: request.OperatorId);

        await _repository.UpdateAsync(reportType, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);

        return reportType.Id;
    }
}
