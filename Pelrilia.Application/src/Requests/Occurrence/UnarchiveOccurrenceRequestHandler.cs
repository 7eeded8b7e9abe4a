/*
 * Clears the archived flag on an occurrence and returns its id. The handler loads the occurrence
 * by id and throws not-found if it is absent. Only the reporting user or a caller in the Admin
 * role may go on to the change and save. Error texts go through the localizer, with the English
 * sentence used as the key.
 */
using Ardalis.Specification;
using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Microsoft.Extensions.Localization;
using SchemaOccurrence = Pelrilia.Domain.Schema.Occurrence;

namespace Pelrilia.Application.Requests.Occurrence;

public class UnarchiveOccurrenceRequestHandler : IRequestHandler<UnarchiveOccurrenceRequest, Guid>
{
    private readonly IRepository<SchemaOccurrence> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer _t;

    public UnarchiveOccurrenceRequestHandler(
        IRepository<SchemaOccurrence> repository,
        ICurrentUser currentUser,
        IStringLocalizer<UnarchiveOccurrenceRequestHandler> localizer)
    {
        _repository = repository;
        _currentUser = currentUser;
        _t = localizer;
    }

    public async Task<Guid> Handle(UnarchiveOccurrenceRequest request, CancellationToken cancellationToken)
    {
        var occurrence = await _repository.GetByIdAsync(request.Id, cancellationToken);

        if (occurrence == null)
        {
            throw new NotFoundException(_t["Occurrence not found."]);
        }

        var currentUserId = _currentUser.GetUserId().ToString();
        // The stored reporter id is a string, so the current user's id is turned into text and
        // compared ignoring case; a null stored id never matches, which leaves only the Admin
        // path.
        var isCreator = string.Equals(occurrence.ReportedByUserId, currentUserId, StringComparison.OrdinalIgnoreCase);
        var isAdmin = _currentUser.IsInRole("Admin");

        if (!isCreator && !isAdmin)
        {
            throw new UnauthorizedException(_t["Only the user who reported this occurrence or an Administrator can unarchive it."]);
        }

        // Only the flag changes; an occurrence that is not archived is still saved and its id
        // returned.
        occurrence.SetIsArchived(false);
        await _repository.UpdateAsync(occurrence, cancellationToken);

        return occurrence.Id;
    }
}
