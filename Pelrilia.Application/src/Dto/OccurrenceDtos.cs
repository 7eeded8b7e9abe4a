// Occurrence, occurrence category and report type read models, filled from their entities by
// Mapster (the dropdowns also by hand). OperatorName and ParentName are flattened from the
// navigations the queries load.
using Mapster;

namespace Pelrilia.Application.Dto;

/// <summary>
/// An occurrence report: the entity's own fields and its files.
/// </summary>
public class OccurrenceDto
{
    /// <summary>
    /// Apart from the ids, IsArchived, CreatedOn and Files, every field is nullable, so a partly
    /// filled report maps without values being invented for it.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? ReportedByUserId { get; set; }
    public string? ReportNumber { get; set; }
    public string? ReportTitle { get; set; }
    public string? Status { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Situation { get; set; }
    public string? Problem { get; set; }
    public string? Solution { get; set; }
    public string? AdditionalDetails { get; set; }
    public string? FlightNumber { get; set; }
    public string? OriginAirport { get; set; }
    public string? DestinationAirport { get; set; }
    public string? AircraftOperator { get; set; }
    public string? AircraftType { get; set; }
    public string? AircraftRegistration { get; set; }
    public string? Weather { get; set; }
    /// <summary>
    /// OccurrenceDateTime is nullable while CreatedOn is not, so a report can be stored without a
    /// time for the event itself.
    /// </summary>
    public DateTime? OccurrenceDateTime { get; set; }
    public string? Location { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// Files starts as an empty list, so a report with no attachments gives an empty collection
    /// rather than null.
    /// </summary>
    public List<OccurrenceFileDto> Files { get; set; } = new();
}

public class OccurrenceFileDto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FileUrl { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// Both FileType and IsImage are carried, so a client can choose how to show a file without
    /// inspecting FileType itself.
    /// </summary>
    public bool IsImage { get; set; }
}

public class OccurrenceCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// ParentId is nullable, so a category need not have a parent; ParentName, when present, is the
    /// name of that parent.
    /// </summary>
    public Guid? ParentId { get; set; }
    public string? ParentName { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime CreatedOn { get; set; }
}

/// <summary>
/// Tree node. The tree handler links Children itself, so Mapster must not fill them from the
/// entity's Children.
/// </summary>
public class OccurrenceCategoryTreeDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public Guid OperatorId { get; set; }
    /// <summary>
    /// Children starts empty, so a node the tree handler links nothing to stays a leaf with an
    /// empty list, never null.
    /// </summary>
    [AdaptIgnore]
    public List<OccurrenceCategoryTreeDto> Children { get; set; } = new();
}

/// <summary>
/// Only Id and Name, the two fields a selection list needs to show an entry and send back its id.
/// </summary>
public class OccurrenceCategoryDropdownDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Has the same layout as OccurrenceCategoryDto, without the parent link and with an optional
/// Description added.
/// </summary>
public class OccurrenceReportTypeDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class OccurrenceReportTypeDropdownDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
