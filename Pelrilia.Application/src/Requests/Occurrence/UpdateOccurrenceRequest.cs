/*
 * Holds the update command for an occurrence, its validator and its handler. The validator checks
 * that the id exists and the operator is set, and caps the length of each text field only when
 * that field is non-empty. The handler loads the occurrence with its mappings tracked and checks
 * the tenant and, for non-admins, operator ownership. It can then remove all stored files, upload
 * new ones, apply the text fields and let the reporter set the archive flag, then saves. If
 * category or report-type lists are sent, it rewrites those mappings and saves again. New files
 * reach storage as base64 data URIs and are recorded on the aggregate with the path storage
 * returns.
 */
using Ardalis.Specification;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Validation;
using Pelrilia.Domain.Common;
using SchemaOccurrence = Pelrilia.Domain.Schema.Occurrence;

namespace Pelrilia.Application.Requests.Occurrence;

public class UpdateOccurrenceRequest : IRequest<Guid>
{
    // Key
    public Guid Id { get; set; }

    // Operator Association
    public Guid OperatorId { get; set; }

    // Report Details
    public Guid? ReportedByUserId { get; set; }
    public string? ReportTitle { get; set; }
    public string? Status { get; set; }

    // Personal Information
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }

    // Situation Details
    public string? Situation { get; set; }
    public string? Problem { get; set; }
    public string? Solution { get; set; }
    public string? AdditionalDetails { get; set; }

    // Flight Information
    public string? FlightNumber { get; set; }
    public string? OriginAirport { get; set; }
    public string? DestinationAirport { get; set; }

    // Aircraft Information
    public string? AircraftOperator { get; set; }
    public string? AircraftType { get; set; }
    public string? AircraftRegistration { get; set; }

    // Environment Conditions
    public string? Weather { get; set; }

    // Time and Location
    public DateTime? OccurrenceDateTime { get; set; }
    public string? Location { get; set; }

    // File attachments
    public List<IFormFile>? Files { get; set; }

    // Categories and Report Types
    public List<Guid>? CategoryIds { get; set; }
    /// <summary>
    /// As with CategoryIds, null leaves the existing mappings untouched, an empty list removes them
    /// all, and the entry at index 0 becomes primary.
    /// </summary>
    public List<Guid>? ReportTypeIds { get; set; }

    // File deletion options
    public bool DeleteExistingFiles { get; set; } = false;

    // Archive status
    public bool? IsArchived { get; set; }
}

public class UpdateOccurrenceRequestValidator : CustomValidator<UpdateOccurrenceRequest>
{
    private readonly IReadRepository<SchemaOccurrence> _repository;

    public UpdateOccurrenceRequestValidator(IReadRepository<SchemaOccurrence> repository)
    {
        _repository = repository;

        // The lookup runs here and the handler loads the occurrence again, so an occurrence
        // removed between the two calls still ends in the handler's NotFoundException.
        RuleFor(x => x.Id)
            .NotEmpty()
            .MustAsync(async (id, ct) => await _repository.GetByIdAsync(id, ct) is not null)
            .WithMessage("Occurrence not found.");

        RuleFor(x => x.OperatorId)
            .NotEmpty();

        // Report Details
        RuleFor(x => x.ReportTitle)
            .MaximumLength(500).When(x => !string.IsNullOrEmpty(x.ReportTitle));

        RuleFor(x => x.Status)
            .MaximumLength(50).When(x => !string.IsNullOrEmpty(x.Status));

        // Personal Information
        RuleFor(x => x.FirstName)
            .MaximumLength(100).When(x => !string.IsNullOrEmpty(x.FirstName));

        RuleFor(x => x.LastName)
            .MaximumLength(100).When(x => !string.IsNullOrEmpty(x.LastName));

        // Each When guards its own check, so an omitted email passes. A non-empty value must fit
        // in 256 characters and pass the ASP.NET Core compatible check, which requires exactly one
        // '@' that is neither first nor last.
        RuleFor(x => x.Email)
            .MaximumLength(256).When(x => !string.IsNullOrEmpty(x.Email))
            .EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible).When(x => !string.IsNullOrEmpty(x.Email));

        // Flight Information
        RuleFor(x => x.FlightNumber)
            .MaximumLength(50).When(x => !string.IsNullOrEmpty(x.FlightNumber));

        RuleFor(x => x.OriginAirport)
            .MaximumLength(100).When(x => !string.IsNullOrEmpty(x.OriginAirport));

        RuleFor(x => x.DestinationAirport)
            .MaximumLength(100).When(x => !string.IsNullOrEmpty(x.DestinationAirport));

        // Aircraft Information
        RuleFor(x => x.AircraftOperator)
            .MaximumLength(200).When(x => !string.IsNullOrEmpty(x.AircraftOperator));

        RuleFor(x => x.AircraftType)
            .MaximumLength(100).When(x => !string.IsNullOrEmpty(x.AircraftType));

        RuleFor(x => x.AircraftRegistration)
            .MaximumLength(50).When(x => !string.IsNullOrEmpty(x.AircraftRegistration));

        // Location and Time
        RuleFor(x => x.Location)
            .MaximumLength(500).When(x => !string.IsNullOrEmpty(x.Location));

        // Situation Details with reasonable limits
        RuleFor(x => x.Situation)
            .MaximumLength(2000).When(x => !string.IsNullOrEmpty(x.Situation));

        RuleFor(x => x.Problem)
            .MaximumLength(2000).When(x => !string.IsNullOrEmpty(x.Problem));

        RuleFor(x => x.Solution)
            .MaximumLength(2000).When(x => !string.IsNullOrEmpty(x.Solution));

        RuleFor(x => x.AdditionalDetails)
            .MaximumLength(5000).When(x => !string.IsNullOrEmpty(x.AdditionalDetails));
    }
}

public class UpdateOccurrenceRequestHandler : IRequestHandler<UpdateOccurrenceRequest, Guid>
{
    private readonly IRepository<SchemaOccurrence> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer _t;
    /// <summary>
    /// Used both to remove existing files by their stored URL and to upload new ones.
    /// </summary>
    private readonly IFileStorageService _fileStorage;
    private readonly ILogger<UpdateOccurrenceRequestHandler> _logger;

    public UpdateOccurrenceRequestHandler(
        IRepository<SchemaOccurrence> repository,
        ICurrentUser currentUser,
        IStringLocalizer<UpdateOccurrenceRequestHandler> localizer,
        IFileStorageService fileStorage,
        ILogger<UpdateOccurrenceRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _t = localizer;
        _fileStorage = fileStorage;
        _logger = logger;
    }

    public async Task<Guid> Handle(UpdateOccurrenceRequest request, CancellationToken cancellationToken)
    {
        // Loaded through the mapping-including specification rather than by plain id, because the
        // mapping collections are cleared and refilled further down.
        var occurrence = await _repository.FirstOrDefaultAsync(new OccurrenceWithMappingsByIdSpecification(request.Id), cancellationToken);

        if (occurrence == null)
        {
            throw new NotFoundException(_t["Occurrence not found."]);
        }

        // The tenant check comes before the role check, so even an Admin cannot update an
        // occurrence belonging to another tenant.
        if (occurrence.TenantId != _currentUser.GetTenant())
        {
            throw new UnauthorizedException(_t["Access denied."]);
        }

        // Non-admins may update only occurrences of their own operator
        if (!_currentUser.IsInRole("Admin"))
        {
            // The operator claim is a string, so a missing, blank or non-Guid value such as "abc"
            // rejects the caller before any operator comparison.
            var operatorIdClaim = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(operatorIdClaim) || !Guid.TryParse(operatorIdClaim, out var userOperatorId))
            {
                throw new UnauthorizedException(_t["Operator ID not found."]);
            }

            if (occurrence.OperatorId != userOperatorId)
            {
                throw new UnauthorizedException(_t["Access denied."]);
            }
        }

        // Handle file deletion if requested
        if (request.DeleteExistingFiles)
        {
            // Deletion runs before the uploads so that files added by this same request are not
            // removed along with the old ones.
            await DeleteExistingFilesAsync(occurrence, request, cancellationToken);
        }

        // Handle new file uploads
        if (request.Files?.Any() == true)
        {
            foreach (var file in request.Files)
            {
                // Get file type from extension
                var fileType = GetSupportedFileType(file.FileName);
                
                var filePath = await UploadFileAsync<SchemaOccurrence>(file, fileType, cancellationToken);
                // An empty or whitespace path from storage means no record is added for that
                // upload, and the loop moves on to the next file.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    occurrence.Files.Add(new Domain.Schema.OccurrenceFile(
                        occurrence.Id,
                        file.FileName,
                        filePath,
                        file.ContentType,
                        file.Length)
                    {
                        IsImage = fileType == FileType.Image
                    });
                }
            }
        }

        // Update the occurrence using aggregate root method
        occurrence.Update(
            request.ReportTitle,
            request.FirstName,
            request.LastName,
            request.Email,
            request.Situation,
            request.Problem,
            request.Solution,
            request.AdditionalDetails,
            request.FlightNumber,
            request.OriginAirport,
            request.DestinationAirport,
            request.AircraftOperator,
            request.AircraftType,
            request.AircraftRegistration,
            request.Weather,
            request.OccurrenceDateTime,
            request.Location);

        // Update archive status if provided
        // Only the creator can change the archive status
        if (request.IsArchived.HasValue)
        {
            var currentUserId = _currentUser.GetUserId().ToString();
            var isCreator = string.Equals(occurrence.ReportedByUserId, currentUserId, StringComparison.OrdinalIgnoreCase);
            
            // Requests from anyone but the reporter, Admins included, have IsArchived ignored
            // without an error, while the other fields are still saved.
            if (isCreator)
            {
                occurrence.SetIsArchived(request.IsArchived.Value);
            }
        }

        // This first save persists the fields, files and archive flag; the mapping edits that
        // follow are persisted by the second UpdateAsync.
        await _repository.UpdateAsync(occurrence, cancellationToken);

        // Handle category associations - always process when categoryIds is provided
        if (request.CategoryIds != null)
        {
            await UpdateCategoryMappingsAsync(occurrence, request.CategoryIds, cancellationToken);
        }

        // Handle report type associations - always process when reportTypeIds is provided
        if (request.ReportTypeIds != null)
        {
            UpdateReportTypeMappings(occurrence, request.ReportTypeIds);
        }

        // Persist category/report type changes made on the aggregate
        await _repository.UpdateAsync(occurrence, cancellationToken);

        return occurrence.Id;
    }

    /// <summary>
    /// Removes every stored file listed on the occurrence, then empties the Files collection. Any
    /// exception is logged and swallowed. If the second of three removals throws, the first file
    /// stays removed from storage, Clear is never reached, all three records remain, and the update
    /// carries on.
    /// </summary>
    private async Task DeleteExistingFilesAsync(SchemaOccurrence occurrence, UpdateOccurrenceRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Delete all files if requested
            if (request.DeleteExistingFiles && occurrence.Files.Any())
            {
                // Takes a snapshot so the loop walks a fixed copy of the collection that is
                // cleared afterwards.
                var filesToDelete = occurrence.Files.ToList();
                
                // Delete all physical files from storage
                foreach (var file in filesToDelete)
                {
                    await _fileStorage.RemoveAsync(file.FileUrl, cancellationToken);
                }
                
                // Clear all Files collection in the aggregate
                occurrence.Files.Clear();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting existing files for occurrence {OccurrenceId}", occurrence.Id);
        }
    }

    /// <summary>
    /// Replaces the mappings wholesale instead of comparing them: existing entries are cleared,
    /// then one new mapping is added per id, in list order.
    /// </summary>
    private async Task UpdateCategoryMappingsAsync(SchemaOccurrence occurrence, List<Guid> categoryIds, CancellationToken cancellationToken)
    {
        // Clear existing mappings
        occurrence.CategoryMappings.Clear();

        // Add new mappings
        foreach (var categoryId in categoryIds)
        {
            var mapping = new Domain.Schema.OccurrenceCategoryMapping(occurrence.Id, categoryId)
            {
                IsPrimary = categoryIds.IndexOf(categoryId) == 0 // Make first category primary
            };
            occurrence.CategoryMappings.Add(mapping);
        }
    }

    private static void UpdateReportTypeMappings(SchemaOccurrence occurrence, List<Guid> reportTypeIds)
    {
        // Clear existing mappings
        occurrence.ReportTypeMappings.Clear();

        // Add new mappings
        foreach (var reportTypeId in reportTypeIds)
        {
            var mapping = new Domain.Schema.OccurrenceReportTypeMapping(occurrence.Id, reportTypeId)
            {
                IsPrimary = reportTypeIds.IndexOf(reportTypeId) == 0 // Make first report type primary
            };
            occurrence.ReportTypeMappings.Add(mapping);
        }
    }

    /// <summary>
    /// Path.GetExtension keeps the leading dot, so "scan.JPG" becomes ".jpg" and maps to Image,
    /// while "report.pdf" and an extensionless "notes" both map to File.
    /// </summary>
    private static FileType GetSupportedFileType(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return FileType.File;
        }

        // Normalize extension (ensure it starts with '.' and is lowercase)
        extension = extension.StartsWith('.') 
            ? extension.ToLowerInvariant() 
            : "." + extension.ToLowerInvariant();

        // Define supported image extensions
        var supportedImageExtensions = new[] { ".jpg", ".jpeg", ".png" };

        // Check if extension is a supported image type
        return supportedImageExtensions.Contains(extension) 
            ? FileType.Image 
            : FileType.File;
    }

    /// <summary>
    /// Reads the whole upload into memory, encodes it as base64 and wraps it in a data URI of the
    /// form "data:image/png;base64," followed by the encoded bytes. Memory use grows with file
    /// size: a 3 MB file becomes 4 MB of base64 text on top of its byte copies. Returns the path
    /// that storage gives back, which the caller stores as the file's URL.
    /// </summary>
    private async Task<string> UploadFileAsync<T>(IFormFile file, FileType supportedFileType, CancellationToken cancellationToken) where T : class
    {
        // Read file data
        using var fileStream = file.OpenReadStream();
        using var memoryStream = new MemoryStream();
        await fileStream.CopyToAsync(memoryStream, cancellationToken);
        var fileBytes = memoryStream.ToArray();

        // Convert to base64 for FileUploadRequest
        var base64String = Convert.ToBase64String(fileBytes);
        var dataUri = $"data:{file.ContentType};base64,{base64String}";

        var uploadRequest = new FileUploadRequest
        {
            Name = file.FileName,
            Extension = Path.GetExtension(file.FileName),
            Data = dataUri
        };

        // T is passed straight through to storage; the handler calls this with the occurrence
        // type.
        return await _fileStorage.UploadAsync<T>(uploadRequest, supportedFileType, cancellationToken);
    }
}

/// <summary>
/// The occurrence with its files and mappings, tracked, so that those the handler removes from its
/// collections are deleted when it saves.
/// </summary>
public class OccurrenceWithMappingsByIdSpecification : OccurrenceByIdSpecification
{
    /// <summary>
    /// Adds both mapping collections to the base query by id and switches that query to tracking.
    /// </summary>
    public OccurrenceWithMappingsByIdSpecification(Guid id)
        : base(id) =>
        Query.Include(o => o.CategoryMappings).Include(o => o.ReportTypeMappings).AsTracking();
}
