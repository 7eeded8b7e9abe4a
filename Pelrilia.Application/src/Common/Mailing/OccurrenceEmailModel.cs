/*
 * A flat view of one occurrence report, handed to the e-mail template. Every text member is
 * nullable, so any of them may be absent when the template renders.
 */
namespace Pelrilia.Application.Common.Mailing;

/// <summary>Data for the "occurrence-notification" e-mail.</summary>
public class OccurrenceEmailModel
{
    public string? OperatorName { get; set; }
    public Guid OccurrenceId { get; set; }
    public string? ReportNumber { get; set; }
    public string? ReportTitle { get; set; }
    public string? ReporterName { get; set; }
    public string? ReporterEmail { get; set; }
    /// <summary>
    /// ReportTypes and Categories are single strings, not collections.
    /// </summary>
    public string? ReportTypes { get; set; }
    public string? Categories { get; set; }
    /// <summary>
    /// OccurrenceDateTime is nullable while CreatedOn is not, so only the creation time always has
    /// a value.
    /// </summary>
    public DateTime? OccurrenceDateTime { get; set; }
    public string? Location { get; set; }
    public string? FlightNumber { get; set; }
    public string? AircraftType { get; set; }
    public string? AircraftRegistration { get; set; }
    public string? OriginAirport { get; set; }
    public string? DestinationAirport { get; set; }
    public string? AircraftOperator { get; set; }
    public string? Situation { get; set; }
    public string? Problem { get; set; }
    public string? Solution { get; set; }
    public string? AdditionalDetails { get; set; }
    public string? Weather { get; set; }
    /// <summary>
    /// This is a plain int, so it reads 0 when not set.
    /// </summary>
    public int FileCount { get; set; }
    public DateTime CreatedOn { get; set; }
    public string? AdminPanelUrl { get; set; }
}
