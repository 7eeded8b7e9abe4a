/*
 * Handles reading, deleting and submitting a single occurrence by id. Each handler loads the
 * occurrence first and throws a not-found exception with a localized message when there is none.
 * The read goes through a specification that also loads the occurrence's files and maps the result
 * to a DTO. Delete and submit load by primary key and then write back through the repository,
 * returning the occurrence's id.
 */
namespace Pelrilia.Application.Requests.Occurrence;

public class GetOccurrenceByIdRequestHandler(IReadRepository<Domain.Schema.Occurrence> repository, IStringLocalizer<GetOccurrenceByIdRequestHandler> localizer)
    : IRequestHandler<GetOccurrenceByIdRequest, OccurrenceDto>
{
    public async Task<OccurrenceDto> Handle(GetOccurrenceByIdRequest request, CancellationToken cancellationToken)
    {
        var occurrence = await repository.FirstOrDefaultAsync(new OccurrenceByIdSpecification(request.Id), cancellationToken)
            ?? throw new NotFoundException(localizer["Occurrence not found."]);
        return occurrence.Adapt<OccurrenceDto>();
    }
}

public class DeleteOccurrenceRequestHandler(IRepository<Domain.Schema.Occurrence> repository, IStringLocalizer<DeleteOccurrenceRequestHandler> localizer)
    : IRequestHandler<DeleteOccurrenceRequest, Guid>
{
    public async Task<Guid> Handle(DeleteOccurrenceRequest request, CancellationToken cancellationToken)
    {
        var occurrence = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Occurrence not found."]);
        await repository.DeleteAsync(occurrence, cancellationToken);
        // The id is read from the loaded entity, so it is the id of the row that was removed.
        return occurrence.Id;
    }
}

public class SubmitOccurrenceRequestHandler(IRepository<Domain.Schema.Occurrence> repository, IStringLocalizer<SubmitOccurrenceRequestHandler> localizer)
    : IRequestHandler<SubmitOccurrenceRequest, Guid>
{
    public async Task<Guid> Handle(SubmitOccurrenceRequest request, CancellationToken cancellationToken)
    {
        var occurrence = await repository.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(localizer["Occurrence not found."]);
        // Whatever Submit changes on the entity is stored only by the UpdateAsync call that
        // follows, so the two must stay together and in this order.
        occurrence.Submit();
        await repository.UpdateAsync(occurrence, cancellationToken);
        return occurrence.Id;
    }
}

/// <summary>
/// Marked as single-result for single-item repository reads. Files are included so the mapped DTO
/// carries them.
/// </summary>
public class OccurrenceByIdSpecification : Specification<Domain.Schema.Occurrence>, ISingleResultSpecification<Domain.Schema.Occurrence>
{
    public OccurrenceByIdSpecification(Guid id) => Query.Where(o => o.Id == id).Include(o => o.Files);
}
