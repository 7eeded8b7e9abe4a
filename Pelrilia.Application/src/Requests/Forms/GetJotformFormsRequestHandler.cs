/*
 * Lists stored Jotform forms for one operator, or for all operators when OperatorId is Guid.Empty.
 * With ForceRefresh and a real operator, a sync request is sent through the mediator and awaited
 * before the read, so the list reflects the synced rows. Matching forms are loaded from the
 * repository, then operator names are resolved with one repository call per distinct operator. The
 * forms are then ordered by title, paged by Offset and Limit in memory, and mapped to DTOs.
 */
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.JotformIntegrations;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

public class GetJotformFormsRequestHandler : IRequestHandler<GetJotformFormsRequest, JotformFormsListResponseDto>
{
    private readonly IReadRepository<JotformForm> _formRepository;
    private readonly IReadRepository<Operator> _operatorRepository;
    private readonly ISender _mediator;

    public GetJotformFormsRequestHandler(
        IReadRepository<JotformForm> formRepository,
        IReadRepository<Operator> operatorRepository,
        ISender mediator)
    {
        _formRepository = formRepository;
        _operatorRepository = operatorRepository;
        _mediator = mediator;
    }

    public async Task<JotformFormsListResponseDto> Handle(GetJotformFormsRequest request, CancellationToken cancellationToken)
    {
        // This is the earliest possible DateTime, passed to the specification as its freshness
        // bound.
        var freshDateTime = DateTime.MinValue;

        // Guid.Empty is turned into null, so both the specification and the name lookup below
        // treat the request as covering every operator.
        var operatorIdFilter = request.OperatorId == Guid.Empty ? null : (Guid?)request.OperatorId;

        // ForceRefresh syncs the operator's forms from the Jotform API before they are read.
        if (request.ForceRefresh && operatorIdFilter.HasValue)
        {
            await _mediator.Send(new SyncJotformFormsRequest { OperatorId = operatorIdFilter.Value }, cancellationToken);
        }

        // Get fresh forms from database
        var forms = await _formRepository.ListAsync(
            new GetFreshJotformFormsSpecification(operatorIdFilter, freshDateTime, request.IsTraining, request.IsForm),
            cancellationToken);

        // Fetch operator names if needed
        var operators = new Dictionary<Guid, string>();
        
        // When a single operator is requested, one lookup is enough because every form carries
        // that operator ID.
        if (operatorIdFilter.HasValue)
        {
            var oper = await _operatorRepository.GetByIdAsync(operatorIdFilter.Value, cancellationToken);
            if (oper != null)
            {
                operators[operatorIdFilter.Value] = oper.Name;
            }
        }
        else
        {
            // Get all unique operator IDs from forms
            var uniqueOperatorIds = forms
                .Where(f => f.OperatorId != Guid.Empty)
                .Select(f => f.OperatorId)
                .Distinct()
                .ToList();

            // This runs one sequential lookup for each distinct operator across all loaded forms,
            // not just the returned page. Forms with Guid.Empty operators, or operators that can't
            // be found, get a null OperatorName.
            foreach (var opId in uniqueOperatorIds)
            {
                var oper = await _operatorRepository.GetByIdAsync(opId, cancellationToken);
                if (oper != null)
                {
                    operators[opId] = oper.Name;
                }
            }
        }

        // Convert to DTOs with operator names
        var formDtos = forms
            .OrderBy(f => f.Title)
            .Skip(request.Offset)
            .Take(request.Limit)
            .Select(f => new JotformFormDto
            {
                Id = f.ExternalFormId,
                OperatorId = f.OperatorId,
                OperatorName = f.OperatorId != Guid.Empty && operators.TryGetValue(f.OperatorId, out var opName) ? opName : null,
                Title = f.Title,
                Status = f.Status,
                Url = f.Url,
                CreatedAt = f.CreatedAt,
                UpdatedAt = f.UpdatedAt,
                LastSubmission = f.LastSubmission,
                SubmissionCount = f.SubmissionCount,
                QuestionsCount = f.QuestionsCount,
                NewCount = f.NewCount,
                IsTraining = f.IsTraining,
                IsForm = f.IsForm
            })
            .ToList();

        // Sorting and paging happen in memory after the full list is loaded. For example, Offset
        // 20 and Limit 10 give the 21st to 30th forms by title, and an Offset beyond the count
        // gives an empty list.
        return new JotformFormsListResponseDto
        {
            Forms = formDtos,
            LimitLeft = -1 // Not available from stored data
        };
    }
}
