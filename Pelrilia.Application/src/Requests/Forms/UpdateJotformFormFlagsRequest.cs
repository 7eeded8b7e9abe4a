using MediatR;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Core.Domain.Schema;

namespace Pelrilia.Application.Requests.Forms;

/// <summary>
/// Command to update Jotform form flags (IsTraining and IsForm)
/// </summary>
public class UpdateJotformFormFlagsRequest : IRequest
{
    /// <summary>
    /// Gets or sets the operator ID
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Gets or sets the Jotform form ID
    /// </summary>
    public string FormId { get; set; } = default!;

    /// <summary>
    /// Gets or sets the IsTraining flag
    /// </summary>
    public bool? IsTraining { get; set; }

    /// <summary>
    /// Gets or sets the IsForm flag
    /// </summary>
    public bool? IsForm { get; set; }
}

/// <summary>
/// Handler to update Jotform form flags
/// </summary>
public class UpdateJotformFormFlagsRequestHandler : IRequestHandler<UpdateJotformFormFlagsRequest>
{
    private readonly IRepository<JotformForm> _formRepository;
    private readonly IEntityNotificationService _entityNotificationService;
    private readonly ICurrentUser _currentUser;
    private readonly IUserService _userService;

    public UpdateJotformFormFlagsRequestHandler(
        IRepository<JotformForm> formRepository,
        IEntityNotificationService entityNotificationService,
        ICurrentUser currentUser,
        IUserService userService)
    {
        _formRepository = formRepository;
        _entityNotificationService = entityNotificationService;
        _currentUser = currentUser;
        _userService = userService;
    }

    public async Task Handle(UpdateJotformFormFlagsRequest request, CancellationToken cancellationToken)
    {
        if (request.OperatorId == Guid.Empty)
        {
            throw new ArgumentException("OperatorId is required.", nameof(request.OperatorId));
        }

        // Find the form by external ID and operator
        var spec = new GetJotformFormByExternalIdSpecification(request.OperatorId, request.FormId);
        var form = await _formRepository.FirstOrDefaultAsync(spec, cancellationToken);

        if (form == null)
        {
            throw new NotFoundException($"Jotform form with ID '{request.FormId}' not found.");
        }

        // Check if flags were changed to true (to trigger notifications)
        var wasTraining = form.IsTraining;
        var wasForm = form.IsForm;

        // Update flags
        if (request.IsTraining.HasValue)
        {
            form.SetTrainingFlag(request.IsTraining.Value);
        }

        if (request.IsForm.HasValue)
        {
            form.SetFormFlag(request.IsForm.Value);
        }

        await _formRepository.UpdateAsync(form, cancellationToken);
        await _formRepository.SaveChangesAsync(cancellationToken);

        // Trigger notifications if a flag was switched on for this form
        // This means it should be treated as a new element and notify those with view permissions
        var shouldNotifyTraining = request.IsTraining is true && !wasTraining;
        var shouldNotifyForm = request.IsForm is true && !wasForm;

        // Notify for training
        if (shouldNotifyTraining)
        {
            await _entityNotificationService.NotifyEntityCreatedAsync(
                form,
                request.OperatorId,
                new EntityNotificationConfig
                {
                    Title = "New training available",
                    BodyTemplate = "A new training '{Title}' is now available.",
                    Module = "Training",
                    MessageType = "Update",
                    BuildData = (entity) =>
                    {
                        var form = (JotformForm)entity;
                        var data = new Dictionary<string, string>
                        {
                            ["form_id"] = form.Id.ToString(),
                            ["form_external_id"] = form.ExternalFormId,
                            ["form_title"] = form.Title,
                            ["type"] = "training"
                        };
                        if (!string.IsNullOrEmpty(form.Url)) data["form_url"] = form.Url;
                        return data;
                    },
                    GetActionUrl = (entity) =>
                    {
                        var form = (JotformForm)entity;
                        return form.Url;
                    },
                    ShouldNotify = (entity) => true // Always notify when training flag is converted to true
                },
                cancellationToken);
        }

        // Notify for form
        if (shouldNotifyForm)
        {
            await _entityNotificationService.NotifyEntityCreatedAsync(
                form,
                request.OperatorId,
                new EntityNotificationConfig
                {
                    Title = "New form available",
                    BodyTemplate = "A new form '{Title}' is now available.",
                    Module = "Form",
                    MessageType = "Update",
                    BuildData = (entity) =>
                    {
                        var form = (JotformForm)entity;
                        var data = new Dictionary<string, string>
                        {
                            ["form_id"] = form.Id.ToString(),
                            ["form_external_id"] = form.ExternalFormId,
                            ["form_title"] = form.Title,
                            ["type"] = "form"
                        };
                        if (!string.IsNullOrEmpty(form.Url)) data["form_url"] = form.Url;
                        return data;
                    },
                    GetActionUrl = (entity) =>
                    {
                        var form = (JotformForm)entity;
                        return form.Url;
                    },
                    ShouldNotify = (entity) => true // Always notify when form flag is converted to true
                },
                cancellationToken);
        }
    }
}
