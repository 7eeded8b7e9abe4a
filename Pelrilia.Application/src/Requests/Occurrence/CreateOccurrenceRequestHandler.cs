/*
 * Creates an occurrence from a CreateOccurrenceRequest, saves it, then queues an email about it.
 * Handle builds the entity, sets a report number, detail fields and status, and uploads each file
 * through UploadFileAsync. It attaches the files that return a path, then adds category and
 * report-type mappings before one AddAsync call. Only after saving does
 * SendOperatorNotificationEmailAsync load the operator, resolve category and report-type names
 * within the current tenant, render a template and enqueue the mail job. Its failures are logged
 * and never reach the caller, and the two specifications at the end supply those tenant-filtered
 * name lookups.
 */
using System.IO;
using Pelrilia.Application.Common.Extensions;
using Pelrilia.Application.Common.FileStorage;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Mailing;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Common;

namespace Pelrilia.Application.Requests.Occurrence;

public class CreateOccurrenceRequestHandler : IRequestHandler<CreateOccurrenceRequest, Guid>
{
    private readonly IRepository<Domain.Schema.Occurrence> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer _t;
    private readonly IFileStorageService _fileStorage;
    private readonly ILogger<CreateOccurrenceRequestHandler> _logger;
    private readonly IMailService _mailService;
    private readonly IReadRepository<Domain.Schema.Operator> _operatorRepository;
    private readonly IReadRepository<Domain.Schema.OccurrenceCategory> _categoryRepository;
    private readonly IReadRepository<Domain.Schema.OccurrenceReportType> _reportTypeRepository;
    private readonly IEmailTemplateService _emailTemplateService;
    private readonly IJobService _jobService;
    /// <summary>
    /// Used only when the request carries no report number of its own.
    /// </summary>
    private readonly IOccurrenceReportNumberService _reportNumberService;

    public CreateOccurrenceRequestHandler(
        IRepository<Domain.Schema.Occurrence> repository,
        ICurrentUser currentUser,
        IStringLocalizer<CreateOccurrenceRequestHandler> localizer,
        IFileStorageService fileStorage,
        ILogger<CreateOccurrenceRequestHandler> logger,
        IMailService mailService,
        IReadRepository<Domain.Schema.Operator> operatorRepository,
        IReadRepository<Domain.Schema.OccurrenceCategory> categoryRepository,
        IReadRepository<Domain.Schema.OccurrenceReportType> reportTypeRepository,
        IEmailTemplateService emailTemplateService,
        IJobService jobService,
        IOccurrenceReportNumberService reportNumberService)
    {
        _repository = repository;
        _currentUser = currentUser;
        _t = localizer;
        _fileStorage = fileStorage;
        _logger = logger;
        _mailService = mailService;
        _operatorRepository = operatorRepository;
        _categoryRepository = categoryRepository;
        _reportTypeRepository = reportTypeRepository;
        _emailTemplateService = emailTemplateService;
        _jobService = jobService;
        _reportNumberService = reportNumberService;
    }

    /// <summary>
    /// Returns the new occurrence's id. A failed file upload or a failed notification doesn't stop
    /// creation. A failing AddAsync does, and then no email is queued, because the notification
    /// step comes after it.
    /// </summary>
    public async Task<Guid> Handle(CreateOccurrenceRequest request, CancellationToken cancellationToken)
    {
        // ReportedByUserId is passed on in its string form, or as null when the request has none.
        var occurrence = new Domain.Schema.Occurrence(
            request.OperatorId,
            request.ReportedByUserId?.ToString());

        // The given report number, else the operator's next one
        occurrence.SetReportNumber(string.IsNullOrWhiteSpace(request.ReportNumber)
            ? await _reportNumberService.GenerateNextReportNumberAsync(request.OperatorId, cancellationToken)
            : request.ReportNumber);

        // Update details using the Update method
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

        // A null, empty or whitespace Status leaves whatever status the new entity already has.
        if (!string.IsNullOrWhiteSpace(request.Status))
        {
            occurrence.SetStatus(request.Status);
        }

        // Handle file uploads
        if (request.Files?.Any() == true)
        {
            foreach (var file in request.Files)
            {
                // The type comes from the file name's extension alone, not from ContentType.
                var supportedFileType = GetSupportedFileType(file.FileName);
                var filePath = await UploadFileAsync<Domain.Schema.Occurrence>(file, supportedFileType, cancellationToken);
                // An empty path means the upload threw and was logged; that file is left out and
                // the loop moves on to the next one.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var isImage = supportedFileType == Domain.Common.FileType.Image;
                    // Files and mappings take occurrence.Id before AddAsync, so each child carries
                    // the id the new entity already holds.
                    var occurrenceFile = new Domain.Schema.OccurrenceFile(
                        occurrence.Id,
                        file.FileName,
                        filePath,
                        file.ContentType,
                        file.Length)
                    {
                        IsImage = isImage
                    };
                    occurrence.Files.Add(occurrenceFile);
                }
            }
        }

        // Handle category mappings (many-to-many)
        if (request.CategoryIds?.Any() == true)
        {
            // Mappings follow list order: for CategoryIds [A, B, C], A gets IsPrimary true and B
            // and C get false. The report-type loop below uses the same rule.
            for (var i = 0; i < request.CategoryIds.Count; i++)
            {
                var mapping = new Domain.Schema.OccurrenceCategoryMapping(
                    occurrence.Id,
                    request.CategoryIds[i])
                {
                    IsPrimary = i == 0 // First category is primary
                };
                occurrence.CategoryMappings.Add(mapping);
            }
        }

        // Handle report type mappings (many-to-many)
        if (request.ReportTypeIds?.Any() == true)
        {
            for (var i = 0; i < request.ReportTypeIds.Count; i++)
            {
                var mapping = new Domain.Schema.OccurrenceReportTypeMapping(
                    occurrence.Id,
                    request.ReportTypeIds[i])
                {
                    IsPrimary = i == 0 // First report type is primary
                };
                occurrence.ReportTypeMappings.Add(mapping);
            }
        }

        // The entity, its files and its mappings reach the repository in this single call, after
        // every upload has finished.
        await _repository.AddAsync(occurrence, cancellationToken);

        // Send email notification to operator
        await SendOperatorNotificationEmailAsync(request, occurrence.Id, occurrence.ReportNumber ?? string.Empty, cancellationToken);

        return occurrence.Id;
    }

    /// <summary>
    /// Classifies a file name as Image or Video by extension, ignoring case. "Photo.JPG" gives
    /// ".JPG", which is lowered to ".jpg" and so is Image; "clip.mp4" gives Video, as does any
    /// extension other than the three listed.
    /// </summary>
    private static FileType GetSupportedFileType(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            // A name with no extension, such as "README", is classed as Video.
            return FileType.Video;
        }

        // Path.GetExtension includes the leading dot, and a dot is added only when it is missing,
        // so the comparison below always sees one.
        extension = extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : "." + extension.ToLowerInvariant();

        return extension is ".jpg" or ".jpeg" or ".png"
            ? FileType.Image
            : FileType.Video;
    }

    /// <summary>
    /// Reads the whole upload into memory and wraps it as a base64 data URI using the file's
    /// ContentType. It then hands that to the storage service along with the extension and the
    /// chosen FileType. Returns the stored path, or an empty string after logging any exception;
    /// Handle treats the empty string as a signal to skip the file.
    /// </summary>
    private async Task<string> UploadFileAsync<T>(IFormFile file, FileType supportedFileType, CancellationToken cancellationToken) where T : class
    {
        try
        {
            await using var stream = file.OpenReadStream();
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream, cancellationToken);

            // Base64 text is a third larger than the bytes: a 3,000-byte file becomes 4,000
            // characters, plus the data URI prefix.
            var base64String = Convert.ToBase64String(memoryStream.ToArray());
            var dataUri = $"data:{file.ContentType};base64,{base64String}";

            var uploadRequest = new FileUploadRequest
            {
                Name = file.FileName,
                Extension = Path.GetExtension(file.FileName),
                Data = dataUri
            };

            return await _fileStorage.UploadAsync<T>(uploadRequest, supportedFileType, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading file {FileName}", file.FileName);
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds and queues the notification for the operator's address, and copies the reporter when
    /// they gave a different address. The reporter name is the first and last name joined and
    /// trimmed. FirstName "Ann" with no LastName gives "Ann", and when both are null or empty it
    /// gives "Anonymous".
    /// </summary>
    private async Task SendOperatorNotificationEmailAsync(CreateOccurrenceRequest request, Guid occurrenceId, string reportNumber, CancellationToken cancellationToken)
    {
        try
        {
            // Get operator details
            var operatorEntity = await _operatorRepository.GetByIdAsync(request.OperatorId, cancellationToken);
            // When no operator is found, or the operator has no email, the method logs a warning
            // and ends; nothing is queued.
            if (operatorEntity?.Email == null)
            {
                _logger.LogWarning("Operator {OperatorId} does not have email configured, skipping notification", request.OperatorId);
                return;
            }

            // Get reporter name
            var reporterName = !string.IsNullOrEmpty(request.FirstName) || !string.IsNullOrEmpty(request.LastName)
                ? $"{request.FirstName} {request.LastName}".Trim()
                : "Anonymous";

            // Get category names
            var categoryNames = new List<string>();
            if (request.CategoryIds?.Any() == true)
            {
                // Names are looked up only among the current user's tenant, so an unknown id or
                // one from another tenant adds no name.
                var tenant = _currentUser.GetTenant();
                var categorySpec = new GetOccurrenceCategoriesByIdsSpecification(request.CategoryIds, tenant);
                var categories = await _categoryRepository.ListAsync(categorySpec, cancellationToken);
                categoryNames = categories.Select(c => c.Name).ToList();
            }

            // Get report type names
            var reportTypeNames = new List<string>();
            if (request.ReportTypeIds?.Any() == true)
            {
                var tenant = _currentUser.GetTenant();
                var reportTypeSpec = new GetOccurrenceReportTypesByIdsSpecification(request.ReportTypeIds, tenant);
                var reportTypes = await _reportTypeRepository.ListAsync(reportTypeSpec, cancellationToken);
                reportTypeNames = reportTypes.Select(rt => rt.Name).ToList();
            }

            // Prepare email model
            var emailModel = new OccurrenceEmailModel
            {
                OperatorName = operatorEntity.Name,
                OccurrenceId = occurrenceId,
                ReportNumber = reportNumber,
                ReportTitle = request.ReportTitle,
                ReporterName = reporterName,
                ReporterEmail = request.Email,
                ReportTypes = reportTypeNames.Any() ? string.Join(", ", reportTypeNames) : null,
                Categories = categoryNames.Any() ? string.Join(", ", categoryNames) : null,
                OccurrenceDateTime = request.OccurrenceDateTime,
                Location = request.Location,
                FlightNumber = request.FlightNumber,
                AircraftType = request.AircraftType,
                AircraftRegistration = request.AircraftRegistration,
                OriginAirport = request.OriginAirport,
                DestinationAirport = request.DestinationAirport,
                AircraftOperator = request.AircraftOperator,
                Situation = request.Situation,
                Problem = request.Problem,
                Solution = request.Solution,
                AdditionalDetails = request.AdditionalDetails,
                Weather = request.Weather,
                FileCount = request.Files?.Count ?? 0,
                CreatedOn = DateTime.UtcNow,
                AdminPanelUrl = "https://portal.example/auth/login"
            };

            // Generate email content with urgent subject line
            var urgentSubject = $"🚨 New Safety Occurrence Report - {request.ReportTitle ?? "Urgent Review Required"}";
            // The template named occurrence-notification is filled from emailModel. The subject
            // falls back to a generic urgent line when ReportTitle is null.
            var emailBody = _emailTemplateService.GenerateEmailTemplate("occurrence-notification", emailModel);

            // Create recipients list
            var recipients = new List<string> { operatorEntity.Email };
            
            // Optionally, also send to the reporter (if email provided)
            if (!string.IsNullOrWhiteSpace(request.Email) && 
                !request.Email.Equals(operatorEntity.Email, StringComparison.OrdinalIgnoreCase))
            {
                // The reporter is copied only when their email is not blank and differs from the
                // operator's, ignoring case, so the same address is never listed twice.
                recipients.Add(request.Email);
            }

            // Create mail request
            var mailRequest = new MailRequest(
                recipients,
                urgentSubject,
                emailBody,
                null,
                "Pelrilia Safety System"
            );

            // Send email via job queue
            _jobService.Enqueue(() => _mailService.SendAsync(mailRequest));

            // This log records that the send was queued; the send itself runs through the job
            // service.
            _logger.LogInformation(
                "Occurrence notification email queued for operator {OperatorId} to recipients: {Recipients}",
                request.OperatorId, string.Join(", ", recipients));
        }
        catch (Exception ex)
        {
            // Catching here keeps an email problem, such as a failed lookup or template, from
            // failing a request whose occurrence is already saved.
            _logger.LogError(ex, "Failed to send occurrence notification email to operator {OperatorId}", request.OperatorId);
        }
    }
}

// Specifications
public class GetOccurrenceCategoriesByIdsSpecification : Specification<Domain.Schema.OccurrenceCategory>
{
    /// <summary>
    /// Matches categories whose id is in categoryIds and whose TenantId equals tenantId; both
    /// conditions must hold.
    /// </summary>
    public GetOccurrenceCategoriesByIdsSpecification(List<Guid> categoryIds, string tenantId)
    {
        Query.Where(c => c.TenantId == tenantId && categoryIds.Contains(c.Id));
    }
}

public class GetOccurrenceReportTypesByIdsSpecification : Specification<Domain.Schema.OccurrenceReportType>
{
    /// <summary>
    /// Same filter as the category specification, for report types: the id must be in the list and
    /// the tenant must match.
    /// </summary>
    public GetOccurrenceReportTypesByIdsSpecification(List<Guid> reportTypeIds, string tenantId)
    {
        Query.Where(rt => rt.TenantId == tenantId && reportTypeIds.Contains(rt.Id));
    }
}
