/*
 * Creates a bulletin from an uploaded PDF: it checks that a non-admin caller acts for their own
 * operator, uploads the file as a base64 data URI, saves the entity as enabled, then sends a
 * creation notification. Upload failures come back as an empty URL, which Handle turns into an
 * exception. Notification failures are only logged, so they never undo a saved bulletin.
 */
namespace Pelrilia.Application.Requests.Publication.Bulletins;

public class CreateBulletinRequestHandler : IRequestHandler<CreateBulletinRequest, Guid>
{
    private readonly IRepository<Bulletin> _repository;
    private readonly ICurrentUser _currentUser;
    private readonly IFileStorageService _fileStorage;
    private readonly IEntityNotificationService _entityNotificationService;
    private readonly ILogger<CreateBulletinRequestHandler> _logger;

    public CreateBulletinRequestHandler(
        IRepository<Bulletin> repository,
        ICurrentUser currentUser,
        IFileStorageService fileStorage,
        IEntityNotificationService entityNotificationService,
        ILogger<CreateBulletinRequestHandler> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _fileStorage = fileStorage;
        _entityNotificationService = entityNotificationService;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateBulletinRequest request, CancellationToken cancellationToken)
    {
        // Admins may create for any operator. Everyone else needs an operator claim that parses as
        // a Guid and matches request.OperatorId, otherwise an UnauthorizedException is thrown.
        if (!_currentUser.IsInRole("Admin"))
        {
            var userOperatorId = _currentUser.GetOperatorId();
            if (string.IsNullOrWhiteSpace(userOperatorId) || !Guid.TryParse(userOperatorId, out var operatorGuid))
                throw new UnauthorizedException("Operator ID not found.");
            if (request.OperatorId != operatorGuid)
                throw new UnauthorizedException("Access denied.");
        }

        // Also rejects a zero-length upload, which the validator's null check alone lets through.
        if (request.File == null || request.File.Length == 0)
            throw new InvalidOperationException("PDF file is required.");

        var fileUrl = await UploadPdfAsync(request.File, cancellationToken);
        // UploadPdfAsync reports any failure as an empty string rather than throwing.
        if (string.IsNullOrWhiteSpace(fileUrl))
            throw new InvalidOperationException("Failed to upload PDF.");

        // Stored size and name come from the upload, and a missing content type falls back to
        // application/pdf. New bulletins always start enabled.
        var bulletin = new Bulletin(
            request.OperatorId,
            request.File.FileName,
            fileUrl,
            request.File.Length,
            request.File.ContentType ?? "application/pdf",
            request.Title,
            isEnabled: true);

        // Saved first so the notification refers to a persisted bulletin; the try below keeps
        // notification errors from failing the request.
        await _repository.AddAsync(bulletin, cancellationToken);
        try
        {
            await _entityNotificationService.NotifyEntityCreatedAsync(
                bulletin,
                request.OperatorId,
                new EntityNotificationConfig
                {
                    Title = "New bulletin available",
                    BodyTemplate = "A new bulletin '{Title}' is now available.",
                    ShouldNotify = e => ((Bulletin)e).IsEnabled == true,
                    Module = "Publication",
                    MessageType = "Update",
                    BuildData = e =>
                    {
                        var b = (Bulletin)e;
                        // Payload keys sent with the notification; the title falls back to the
                        // file name when Title is null.
                        return new Dictionary<string, string>
                        {
                            ["type"] = "BulletinCreated",
                            ["entity_id"] = b.Id.ToString(),
                            ["operator_id"] = b.OperatorId.ToString(),
                            ["title"] = b.Title ?? b.FileName,
                            ["file_url"] = b.FileUrl
                        };
                    }
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending push notification for new bulletin {BulletinId}", bulletin.Id);
        }

        return bulletin.Id;
    }

    /// <summary>
    /// Reads the whole upload into memory and wraps it as a data URI, so content type
    /// application/pdf gives "data:application/pdf;base64,...", then stores it as a Document for
    /// Bulletin. Any exception, including cancellation, is logged and returned as an empty string.
    /// </summary>
    private async Task<string> UploadPdfAsync(IFormFile file, CancellationToken cancellationToken)
    {
        try
        {
            await using var fileStream = file.OpenReadStream();
            using var ms = new MemoryStream();
            await fileStream.CopyToAsync(ms, cancellationToken);
            var base64 = Convert.ToBase64String(ms.ToArray());
            var data = $"data:{file.ContentType};base64,{base64}";

            var uploadRequest = new FileUploadRequest
            {
                Name = file.FileName,
                Extension = Path.GetExtension(file.FileName),
                Data = data
            };
            return await _fileStorage.UploadAsync<Bulletin>(uploadRequest, FileType.Document, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading PDF {FileName}", file.FileName);
            return string.Empty;
        }
    }
}
