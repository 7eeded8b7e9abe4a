/*
 * Archives an existing occurrence for the current user and returns its id. The handler loads the
 * occurrence and raises a not-found error when there is none. Only the user recorded as its
 * reporter, or a caller in the "Admin" role, may go on. The occurrence is then flagged archived
 * and saved through the same repository.
 */
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Microsoft.Extensions.Localization;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Occurrence;

public class ArchiveOccurrenceRequestHandler : IRequestHandler<ArchiveOccurrenceRequest, Guid>
{
    private readonly IRepository<Pelrilia.Domain.Schema.Occurrence> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer _t;

    public ArchiveOccurrenceRequestHandler(
        IRepository<Pelrilia.Domain.Schema.Occurrence> repository,
        ICurrentUser currentUser,
        IStringLocalizer<ArchiveOccurrenceRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _t = localizer;
    }

    public async Task<Guid> Handle(ArchiveOccurrenceRequest request, CancellationToken cancellationToken)
    {
        var occurrence = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (occurrence == null)
        {
            throw new NotFoundException(_t["Occurrence not found."]);
        }

        var currentUserId = _currentUser.GetUserId().ToString();
        // The stored reporter id is a string, so the current user's id is turned into text and
        // compared ignoring case. Either this match or the Admin role is enough to pass the check
        // below.
        var isReporter = string.Equals(occurrence.ReportedByUserId, currentUserId, StringComparison.OrdinalIgnoreCase);
        var isAdmin = _currentUser.IsInRole("Admin");

        if (!isReporter && !isAdmin)
        {
            throw new UnauthorizedException(_t["Only the user who reported this occurrence or an Administrator can archive it."]);
        }

        occurrence.SetIsArchived(true);

        await _repository.UpdateAsync(occurrence, cancellationToken);

        return occurrence.Id;
    }
}
