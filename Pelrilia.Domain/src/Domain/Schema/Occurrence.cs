/*
 * Defines the stored records for occurrence reports and their lookups: the report itself, its
 * attached files, category and report-type tables, the join rows that link a report to categories
 * and report types, and a per-operator, per-year counter that formats report numbers. Each class
 * maps to a table in the Pelrilia schema, with each column name given explicitly. Changes go
 * through fluent methods that return the same instance. The Update methods treat a null argument
 * as "leave unchanged", so none of them can clear a field. A report starts as Draft, and
 * SetReportNumber assigns its number only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// A reported occurrence tied to one operator. The narrative fields Situation, Problem, Solution
/// and AdditionalDetails have no length limit, while the flight, aircraft, weather and location
/// fields are capped by StringLength.
/// </summary>
[Table("Occurrence", Schema = "Pelrilia")]
public class Occurrence : TenantEntity, IAggregateRoot
{
    /// <summary>
    /// Private and parameterless, so code outside the class cannot create a report without an
    /// operator id.
    /// </summary>
    private Occurrence() { }

    /// <summary>
    /// Every new report begins in the Draft status. The reporter id is optional and, like
    /// OperatorId, cannot be changed afterwards from outside the class.
    /// </summary>
    public Occurrence(Guid operatorId, string? reportedByUserId = null)
    {
        OperatorId = operatorId;
        ReportedByUserId = reportedByUserId;
        Status = "Draft";
    }

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    [Column("reported_by_user_id")]
    public string? ReportedByUserId { get; private set; }

    /// <summary>
    /// The setter is private, so outside code can set this only through SetReportNumber, which
    /// writes it at most once.
    /// </summary>
    [Column("report_number")]
    [StringLength(50)]
    public string? ReportNumber { get; private set; }

    [Column("report_title")]
    [StringLength(300)]
    public string? ReportTitle { get; set; }

    /// <summary>
    /// Free-form text. The class itself writes only Draft and Submitted, but SetStatus accepts any
    /// string.
    /// </summary>
    [Column("status")]
    [StringLength(50)]
    public string? Status { get; set; }

    [Column("first_name")]
    [StringLength(100)]
    public string? FirstName { get; set; }

    [Column("last_name")]
    [StringLength(100)]
    public string? LastName { get; set; }

    [Column("email")]
    [StringLength(256)]
    public string? Email { get; set; }

    [Column("situation")]
    public string? Situation { get; set; }

    [Column("problem")]
    public string? Problem { get; set; }

    [Column("solution")]
    public string? Solution { get; set; }

    [Column("additional_details")]
    public string? AdditionalDetails { get; set; }

    [Column("flight_number")]
    [StringLength(50)]
    public string? FlightNumber { get; set; }

    [Column("origin_airport")]
    [StringLength(10)]
    public string? OriginAirport { get; set; }

    [Column("destination_airport")]
    [StringLength(10)]
    public string? DestinationAirport { get; set; }

    [Column("aircraft_operator")]
    [StringLength(100)]
    public string? AircraftOperator { get; set; }

    [Column("aircraft_type")]
    [StringLength(50)]
    public string? AircraftType { get; set; }

    [Column("aircraft_registration")]
    [StringLength(20)]
    public string? AircraftRegistration { get; set; }

    [Column("weather")]
    [StringLength(500)]
    public string? Weather { get; set; }

    /// <summary>
    /// Stored with Kind Utc when set through Update. A direct assignment through the public setter
    /// keeps whatever Kind it is given.
    /// </summary>
    [Column("occurrence_date_time")]
    public DateTime? OccurrenceDateTime { get; set; }

    [Column("location")]
    [StringLength(200)]
    public string? Location { get; set; }

    /// <summary>
    /// Changed only through SetIsArchived.
    /// </summary>
    [Column("is_archived")]
    public bool IsArchived { get; private set; }

    public virtual ICollection<OccurrenceFile> Files { get; set; } = new List<OccurrenceFile>();
    public virtual ICollection<OccurrenceCategoryMapping> CategoryMappings { get; set; } = new List<OccurrenceCategoryMapping>();
    public virtual ICollection<OccurrenceReportTypeMapping> ReportTypeMappings { get; set; } = new List<OccurrenceReportTypeMapping>();

    public virtual Operator? Operator { get; set; }

    // Domain Methods
    public Occurrence Update(
        string? reportTitle = null,
        string? firstName = null,
        string? lastName = null,
        string? email = null,
        string? situation = null,
        string? problem = null,
        string? solution = null,
        string? additionalDetails = null,
        string? flightNumber = null,
        string? originAirport = null,
        string? destinationAirport = null,
        string? aircraftOperator = null,
        string? aircraftType = null,
        string? aircraftRegistration = null,
        string? weather = null,
        DateTime? occurrenceDateTime = null,
        string? location = null)
    {
        // Patches fields from the non-null arguments and leaves the rest as they are. An empty
        // string is not null, so it does overwrite. Because null means "keep", clearing a field
        // needs its public setter. The inequality checks only skip writes that would not change
        // the value.
        if (reportTitle != null && ReportTitle != reportTitle)
            ReportTitle = reportTitle;
        if (firstName != null && FirstName != firstName)
            FirstName = firstName;
        if (lastName != null && LastName != lastName)
            LastName = lastName;
        if (email != null && Email != email)
            Email = email;
        if (situation != null && Situation != situation)
            Situation = situation;
        if (problem != null && Problem != problem)
            Problem = problem;
        if (solution != null && Solution != solution)
            Solution = solution;
        if (additionalDetails != null && AdditionalDetails != additionalDetails)
            AdditionalDetails = additionalDetails;
        if (flightNumber != null && FlightNumber != flightNumber)
            FlightNumber = flightNumber;
        if (originAirport != null && OriginAirport != originAirport)
            OriginAirport = originAirport;
        if (destinationAirport != null && DestinationAirport != destinationAirport)
            DestinationAirport = destinationAirport;
        if (aircraftOperator != null && AircraftOperator != aircraftOperator)
            AircraftOperator = aircraftOperator;
        if (aircraftType != null && AircraftType != aircraftType)
            AircraftType = aircraftType;
        if (aircraftRegistration != null && AircraftRegistration != aircraftRegistration)
            AircraftRegistration = aircraftRegistration;
        if (weather != null && Weather != weather)
            Weather = weather;
        // DateTime equality compares ticks and ignores Kind, so a value with the same clock time
        // but a different Kind is not written again.
        if (occurrenceDateTime.HasValue && OccurrenceDateTime != occurrenceDateTime)
            OccurrenceDateTime = EnsureUtc(occurrenceDateTime);
        if (location != null && Location != location)
            Location = location;

        return this;
    }

    /// <summary>
    /// Write-once: a null, empty or whitespace argument is ignored, and once ReportNumber holds
    /// non-blank text, later calls leave it alone. After SetReportNumber("A") and then
    /// SetReportNumber("B"), the number is still "A". A blank stored number can still be replaced.
    /// </summary>
    public Occurrence SetReportNumber(string reportNumber)
    {
        if (string.IsNullOrWhiteSpace(reportNumber))
            return this;
        if (string.IsNullOrWhiteSpace(ReportNumber))
            ReportNumber = reportNumber;
        return this;
    }

    public Occurrence SetStatus(string status)
    {
        // Neither the new value nor the current status is checked.
        Status = status;
        return this;
    }

    public Occurrence Submit()
    {
        // Overwrites whatever status was set before, including a custom one or an earlier
        // Submitted.
        Status = "Submitted";
        return this;
    }

    public Occurrence SetIsArchived(bool isArchived)
    {
        IsArchived = isArchived;
        return this;
    }

    /// <summary>
    /// Relabels the Kind without converting the clock time. A value of 14:00 marked Local or
    /// Unspecified becomes 14:00 marked Utc; it is not shifted by the local offset. A value already
    /// in Utc is returned unchanged, and null stays null.
    /// </summary>
    private static DateTime? EnsureUtc(DateTime? dateTime)
    {
        if (dateTime == null) return null;
        if (dateTime.Value.Kind != DateTimeKind.Utc)
            return DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
        return dateTime;
    }
}

/// <summary>
/// A category that can nest under another category through ParentId, with Parent and Children as
/// the two sides of that self-link. New categories start active.
/// </summary>
[Table("OccurrenceCategory", Schema = "Pelrilia")]
public class OccurrenceCategory : TenantEntity, IAggregateRoot
{
    private OccurrenceCategory() { }

    public OccurrenceCategory(string name, Guid? parentId = null, Guid operatorId = default)
    {
        Name = name;
        ParentId = parentId;
        OperatorId = operatorId;
        IsActive = true;
    }

    [Column("name")]
    [Required]
    [StringLength(200)]
    public string Name { get; private set; } = null!;

    [Column("parent_id")]
    public Guid? ParentId { get; private set; }

    [Column("sort_order")]
    public int SortOrder { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("operator_id")]
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Follows the same null-means-keep rule. Because parentId must have a value to be applied,
    /// this method can move a category under another parent but cannot make it top-level again.
    /// </summary>
    public OccurrenceCategory Update(
        string? name = null,
        Guid? parentId = null,
        int? sortOrder = null,
        bool? isActive = null,
        Guid? operatorId = null)
    {
        if (name != null && Name != name)
            Name = name;
        if (parentId.HasValue && ParentId != parentId)
            ParentId = parentId;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value)
            SortOrder = sortOrder.Value;
        if (isActive.HasValue && IsActive != isActive.Value)
            IsActive = isActive.Value;
        if (operatorId.HasValue && OperatorId != operatorId.Value)
            OperatorId = operatorId.Value;
        return this;
    }

    // Navigation
    public virtual OccurrenceCategory? Parent { get; set; }
    public virtual ICollection<OccurrenceCategory> Children { get; set; } = new List<OccurrenceCategory>();
    public virtual ICollection<OccurrenceCategoryMapping> OccurrenceMappings { get; set; } = new List<OccurrenceCategoryMapping>();
    public virtual Operator? Operator { get; set; }
}

/// <summary>
/// Links one occurrence to one category by their ids. IsPrimary marks one link as the preferred
/// one.
/// </summary>
[Table("OccurrenceCategoryMapping", Schema = "Pelrilia")]
public class OccurrenceCategoryMapping : TenantEntity, IAggregateRoot
{
    private OccurrenceCategoryMapping() { }

    public OccurrenceCategoryMapping(Guid occurrenceId, Guid categoryId)
    {
        OccurrenceId = occurrenceId;
        CategoryId = categoryId;
    }

    [Column("occurrence_id")]
    public Guid OccurrenceId { get; private set; }

    [Column("category_id")]
    public Guid CategoryId { get; private set; }

    [Column("is_primary")]
    public bool IsPrimary { get; set; }

    // Navigation
    public virtual Occurrence Occurrence { get; set; } = null!;
    public virtual OccurrenceCategory Category { get; set; } = null!;

    // Domain Methods
    public OccurrenceCategoryMapping SetAsPrimary(bool isPrimary)
    {
        // Changes only this mapping. Other mappings of the same occurrence keep their own
        // IsPrimary values.
        IsPrimary = isPrimary;
        return this;
    }
}

/// <summary>
/// Metadata for a file attached to an occurrence, which refers to the file through FileUrl. FileUrl
/// has no length cap, while FileName is limited to 255 characters.
/// </summary>
[Table("OccurrenceFile", Schema = "Pelrilia")]
public class OccurrenceFile : TenantEntity, IAggregateRoot
{
    private OccurrenceFile() { }

    public OccurrenceFile(Guid occurrenceId, string fileName, string fileUrl, string fileType, long fileSize)
    {
        OccurrenceId = occurrenceId;
        FileName = fileName;
        FileUrl = fileUrl;
        FileType = fileType;
        FileSize = fileSize;
    }

    [Column("occurrence_id")]
    public Guid OccurrenceId { get; private set; }

    [Column("file_name")]
    [StringLength(255)]
    public string FileName { get; set; } = null!;

    [Column("file_url")]
    public string FileUrl { get; set; } = null!;

    [Column("file_type")]
    [StringLength(100)]
    public string FileType { get; set; } = null!;

    [Column("file_size")]
    public long FileSize { get; set; }

    [Column("description")]
    public string? Description { get; set; }

    [Column("is_image")]
    public bool IsImage { get; set; }

    // Navigation
    public virtual Occurrence Occurrence { get; set; } = null!;

    // Domain Methods
    public OccurrenceFile Update(
        string? fileName = null,
        string? fileUrl = null,
        string? fileType = null,
        long? fileSize = null,
        string? description = null,
        bool? isImage = null)
    {
        // Uses the same null-means-keep patching. Description can be given new text here but
        // cannot be cleared.
        if (fileName != null && FileName != fileName)
            FileName = fileName;
        if (fileUrl != null && FileUrl != fileUrl)
            FileUrl = fileUrl;
        if (fileType != null && FileType != fileType)
            FileType = fileType;
        if (fileSize.HasValue && FileSize != fileSize)
            FileSize = fileSize.Value;
        if (description != null && Description != description)
            Description = description;
        if (isImage.HasValue && IsImage != isImage)
            IsImage = isImage.Value;

        return this;
    }
}

/// <summary>
/// A counter of issued report numbers for the operator and year given to the constructor. Neither
/// Year nor OperatorId can change afterwards.
/// </summary>
[Table("OccurrenceReportSequence", Schema = "Pelrilia")]
public class OccurrenceReportSequence : TenantEntity, IAggregateRoot
{
    private OccurrenceReportSequence() { }

    /// <summary>
    /// With the default currentSequence of 0, the first call to GetNextSequence returns 1.
    /// </summary>
    public OccurrenceReportSequence(Guid operatorId, int year, int currentSequence = 0)
    {
        OperatorId = operatorId;
        Year = year;
        CurrentSequence = currentSequence;
    }

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    [Column("year")]
    public int Year { get; private set; }

    [Column("current_sequence")]
    public int CurrentSequence { get; private set; }

    /// <summary>
    /// Set to the current UTC time at construction and refreshed on every GetNextSequence call.
    /// </summary>
    [Column("last_updated")]
    public DateTime LastUpdated { get; private set; } = DateTime.UtcNow;

    public virtual Operator? Operator { get; set; }

    // Domain Methods
    public int GetNextSequence()
    {
        // Increments before returning, so the caller gets the newly reserved number, not the
        // previous one.
        CurrentSequence++;
        LastUpdated = DateTime.UtcNow;
        return CurrentSequence;
    }

    public string GenerateReportNumber()
    {
        // Formats the current value without advancing it, so GetNextSequence must be called first;
        // calling this twice in a row yields the same number. D5 pads to at least five digits:
        // CurrentSequence 42 gives a number ending in -00042, while 123456 prints all six digits.
        return $"OR-{Year}-{CurrentSequence:D5}";
    }
}

/// <summary>
/// A selectable report type owned by an operator. Unlike categories, report types are flat and have
/// no parent.
/// </summary>
[Table("OccurrenceReportType", Schema = "Pelrilia")]
public class OccurrenceReportType : TenantEntity, IAggregateRoot
{
    private OccurrenceReportType() { }

    public OccurrenceReportType(string name, Guid operatorId, string? description = null)
    {
        Name = name;
        OperatorId = operatorId;
        Description = description;
    }

    [Column("name")]
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = null!;

    [Column("description")]
    public string? Description { get; set; }

    [Column("sort_order")]
    public int SortOrder { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("operator_id")]
    public Guid OperatorId { get; set; }
    public virtual ICollection<OccurrenceReportTypeMapping> OccurrenceMappings { get; set; } = new List<OccurrenceReportTypeMapping>();
    
    public virtual Operator? Operator { get; set; }

    // Domain Methods
    public OccurrenceReportType Update(
        string? name = null,
        string? description = null,
        bool? isActive = null,
        int? sortOrder = null,
        Guid? operatorId = null)
    {
        // Uses null-means-keep patching. IsActive can be changed here or through SetActive with
        // the same result.
        if (name != null && Name != name)
            Name = name;
        if (description != null && Description != description)
            Description = description;
        if (isActive.HasValue && IsActive != isActive)
            IsActive = isActive.Value;
        if (sortOrder.HasValue && SortOrder != sortOrder)
            SortOrder = sortOrder.Value;
        if (operatorId.HasValue && OperatorId != operatorId)
            OperatorId = operatorId.Value;
        return this;
    }

    public OccurrenceReportType SetActive(bool isActive)
    {
        IsActive = isActive;
        return this;
    }
}

/// <summary>
/// Links one occurrence to one report type by their ids. IsPrimary can be changed only through its
/// public setter.
/// </summary>
[Table("OccurrenceReportTypeMapping", Schema = "Pelrilia")]
public class OccurrenceReportTypeMapping : TenantEntity, IAggregateRoot
{
    private OccurrenceReportTypeMapping() { }

    public OccurrenceReportTypeMapping(Guid occurrenceId, Guid reportTypeId)
    {
        OccurrenceId = occurrenceId;
        ReportTypeId = reportTypeId;
    }

    [Column("occurrence_id")]
    public Guid OccurrenceId { get; private set; }

    [Column("report_type_id")]
    public Guid ReportTypeId { get; private set; }

    [Column("is_primary")]
    public bool IsPrimary { get; set; }

    // Navigation
    public virtual Occurrence Occurrence { get; set; } = null!;
    public virtual OccurrenceReportType ReportType { get; set; } = null!;
}
