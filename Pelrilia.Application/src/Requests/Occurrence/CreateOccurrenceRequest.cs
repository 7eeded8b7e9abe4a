/*
 * Carries everything needed to create one occurrence: the operator, an optional reporter identity,
 * narrative and flight details, uploaded files, and category and report-type ids. OperatorId is
 * the only field the validator requires, and files arrive as form uploads through IFormFile.
 */
using Microsoft.AspNetCore.Http;

namespace Pelrilia.Application.Requests.Occurrence;

public class CreateOccurrenceRequest : IRequest<Guid>
{
    // === OCCURRENCE FIELDS ===
    public Guid OperatorId { get; set; }
    public Guid? ReportedByUserId { get; set; }

    /// <summary>
    /// Blank or whitespace means the handler generates the operator's next report number instead.
    /// </summary>
    public string? ReportNumber { get; set; }
    public string? ReportTitle { get; set; }
    public string? Status { get; set; }

    // Anonymous reporting fields
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }

    // Narrative fields
    public string? Situation { get; set; }
    public string? Problem { get; set; }
    public string? Solution { get; set; }
    public string? AdditionalDetails { get; set; }

    // Flight/Occurrence Details
    public string? FlightNumber { get; set; }
    public string? OriginAirport { get; set; }
    public string? DestinationAirport { get; set; }
    public string? AircraftOperator { get; set; }
    public string? AircraftType { get; set; }
    public string? AircraftRegistration { get; set; }
    public string? Weather { get; set; }
    public DateTime? OccurrenceDateTime { get; set; }

    public string? Location { get; set; }

    // Files to be uploaded
    public List<IFormFile>? Files { get; set; }

    // Category and Report Type IDs
    public List<Guid>? CategoryIds { get; set; }
    /// <summary>
    /// In both this list and CategoryIds, the first id becomes the primary mapping.
    /// </summary>
    public List<Guid>? ReportTypeIds { get; set; }
}
