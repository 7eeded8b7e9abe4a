/*
 * Carries the data for creating one emergency content entry, answered with the new entry's Guid;
 * IsActive defaults to true.
 */
using MediatR;

namespace Pelrilia.Application.Requests.Directory.EmergencyContent;

public class CreateEmergencyContentRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }
    public string Lang { get; set; } = default!;
    public string Title { get; set; } = default!;
    public string Content { get; set; } = default!;
    public bool IsActive { get; set; } = true;
}
