/*
 * Carries the input for creating a directory contact: text fields, an optional uploaded icon as a
 * form file, and ordering values; sending it yields a Guid.
 */
using Microsoft.AspNetCore.Http;

namespace Pelrilia.Application.Requests.Directory.Contacts;

public class CreateContactRequest : IRequest<Guid>
{
    public Guid OperatorId { get; set; }
    /// <summary>
    /// Defaults to "Operator" when the caller leaves it unset.
    /// </summary>
    public string Type { get; set; } = "Operator";
    public string? Name { get; set; }
    public string? ShortLabel { get; set; }
    public string? Phone { get; set; }
    public string? PhoneSecondary { get; set; }
    public string? Email { get; set; }
    public string? Category { get; set; }
    public string? Department { get; set; }
    public string? Title { get; set; }
    public string? Notes { get; set; }
    public IFormFile? Icon { get; set; }
    public int? GridPosition { get; set; }
    public int SortOrder { get; set; }
}
