/*
 * Stores a broadcast notification for a newly created entity and pushes it to every user linked to
 * an operator. NotifyEntityCreatedAsync first applies the config's ShouldNotify filter and then
 * looks up the operator's users. It fills the body template from the entity's public properties by
 * reflection and builds a data payload with "type" and "entity_id" defaults. The record is added
 * through the repository, sent through the push service, and the per-user results are logged and
 * returned. Exceptions raised after the filter check are logged and turned into an empty list.
 */
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;
using Microsoft.Extensions.Logging;

namespace Pelrilia.Infrastructure.PushNotifications;

public class EntityNotificationService : IEntityNotificationService, ITransientService
{
    private readonly IPushNotificationService _pushNotificationService;
    private readonly IUserService _userService;
    private readonly IRepository<Notification> _notificationRepository;
    private readonly ILogger<EntityNotificationService> _logger;

    public EntityNotificationService(
        IPushNotificationService pushNotificationService,
        IUserService userService,
        IRepository<Notification> notificationRepository,
        ILogger<EntityNotificationService> logger)
    {
        _pushNotificationService = pushNotificationService;
        _userService = userService;
        _notificationRepository = notificationRepository;
        _logger = logger;
    }

    public async Task<List<PushNotificationResult>> NotifyEntityCreatedAsync<TEntity>(
        TEntity entity,
        Guid operatorId,
        EntityNotificationConfig config,
        CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // A null ShouldNotify means every entity is notified. This check runs outside the try
        // block, so an exception thrown by the predicate reaches the caller.
        if (config.ShouldNotify is not null && !config.ShouldNotify(entity))
        {
            _logger.LogDebug(
                "Notification skipped for entity {EntityType} (Id: {EntityId}) based on ShouldNotify check",
                typeof(TEntity).Name,
                GetEntityId(entity));
            return new List<PushNotificationResult>();
        }

        // Lookup, persistence and sending all sit in this block. A caller therefore gets the same
        // empty list for a failure as for a skipped entity or an operator with no users.
        try
        {
            // Get all users associated with the operator
            var operatorUsers = await _userService.GetUsersWithOperatorAsync(operatorId.ToString(), cancellationToken);

            // Returning here means nothing is stored when the operator has no users.
            if (operatorUsers.Count == 0)
            {
                _logger.LogDebug(
                    "No users found for operator {OperatorId}, skipping push notification for entity {EntityType} (Id: {EntityId})",
                    operatorId,
                    typeof(TEntity).Name,
                    GetEntityId(entity));
                return new List<PushNotificationResult>();
            }

            // These string ids are serialized below into the TargetUserIds JSON array, for example
            // ["a1","b2"].
            var userIds = operatorUsers.Select(u => u.Id.ToString()).ToList();

            // Build notification body from template
            var body = BuildBodyFromTemplate(config.BodyTemplate, entity);

            // Build data payload - merge custom data with defaults
            var data = config.BuildData?.Invoke(entity) ?? new Dictionary<string, string>();

            // Ensure type is set if not already provided
            if (!data.ContainsKey("type"))
            {
                // Keys supplied by BuildData win over this default. An entity of runtime type
                // Order with no "type" key gets "OrderCreated", taken from TEntity's name.
                data["type"] = $"{typeof(TEntity).Name}Created";
            }

            // Ensure entity_id is set if not already provided
            if (!data.ContainsKey("entity_id"))
            {
                // When the entity has no public Id property, or its value is null, entity_id is
                // stored as an empty string.
                data["entity_id"] = GetEntityId(entity)?.ToString() ?? string.Empty;
            }

            // Get optional image URL
            var imageUrl = config.GetImageUrl?.Invoke(entity);

            // Get optional action URL
            var actionUrl = config.GetActionUrl?.Invoke(entity);

            // Create notification payload (convert dictionary to JsonDocument)
            var payloadJson = System.Text.Json.JsonSerializer.Serialize(data);
            // The round trip through a string turns the dictionary into a JsonDocument object, for
            // example {"type":"OrderCreated","entity_id":"42"}.
            var payload = System.Text.Json.JsonDocument.Parse(payloadJson);

            // Create TargetUserIds JsonDocument
            var targetUserIdsJson = System.Text.Json.JsonSerializer.Serialize(userIds);
            var targetUserIds = System.Text.Json.JsonDocument.Parse(targetUserIdsJson);

            // Create notification record
            var notification = new Notification(
                operatorId,
                config.Title,
                body,
                "Broadcast",
                config.MessageType,
                config.Module)
            {
                Priority = "Normal",
                ActionUrl = actionUrl,
                ImageUrl = imageUrl,
                Payload = payload,
                TargetUserIds = targetUserIds
            };
            
            // The record is added before sending, and this same instance is what the push service
            // receives.
            await _notificationRepository.AddAsync(notification, cancellationToken);
            
            // Send push notifications to all users
            var results = await _pushNotificationService.SendNotificationAsync(notification, cancellationToken);

            var successCount = results.Count(r => r.Success);
            var failureCount = results.Count(r => !r.Success);

            _logger.LogInformation(
                "Push notifications sent for new {EntityType} (Id: {EntityId}, Operator: {OperatorId}). Users: {UserCount}, Success: {SuccessCount}, Failed: {FailureCount}",
                typeof(TEntity).Name,
                GetEntityId(entity),
                operatorId,
                userIds.Count,
                successCount,
                failureCount);

            if (failureCount > 0)
            {
                // Distinct keeps the warning short: three failures with the same message produce
                // one entry.
                var errors = results.Where(r => !r.Success)
                    .Select(r => r.ErrorMessage)
                    .Distinct()
                    .ToList();

                _logger.LogWarning(
                    "Some push notifications failed for {EntityType} (Id: {EntityId}). Errors: {Errors}",
                    typeof(TEntity).Name,
                    GetEntityId(entity),
                    string.Join("; ", errors));
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error sending push notifications for new {EntityType} (Id: {EntityId})",
                typeof(TEntity).Name,
                GetEntityId(entity));
            
            return new List<PushNotificationResult>();
        }
    }

    /// <summary>
    /// Fills "{Property}" placeholders with the entity's property values. A null or empty template
    /// gives an empty body.
    /// </summary>
    private string BuildBodyFromTemplate(string template, object entity)
    {
        if (string.IsNullOrEmpty(template))
        {
            return string.Empty;
        }

        // Simple template replacement using reflection
        // Example: "{Name}" will be replaced with entity.Name
        var result = template;
        var entityType = entity.GetType();
        // Only word characters are allowed between the braces, so "{Customer Name}" never matches
        // and stays in the text literally.
        var matches = System.Text.RegularExpressions.Regex.Matches(template, @"\{(\w+)\}");

        foreach (System.Text.RegularExpressions.Match match in matches)
        {
            var propertyName = match.Groups[1].Value;
            // IgnoreCase lets "{name}" resolve to a property called Name. The lookup uses the
            // runtime type of the entity.
            var property = entityType.GetProperty(propertyName, 
                System.Reflection.BindingFlags.Public | 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.IgnoreCase);

            // A placeholder with no matching property is left unchanged in the body.
            if (property != null)
            {
                var value = property.GetValue(entity)?.ToString() ?? string.Empty;
                // Replace swaps every occurrence at once. "New {Name} for {Name}" with Name "Acme"
                // becomes "New Acme for Acme" on the first match, and the second match finds
                // nothing left to replace.
                result = result.Replace(match.Value, value);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the public instance Id property of the runtime type, or returns null when there is
    /// none. Its result feeds the log messages and the entity_id default.
    /// </summary>
    private object? GetEntityId(object entity)
    {
        var idProperty = entity.GetType().GetProperty("Id", 
            System.Reflection.BindingFlags.Public | 
            System.Reflection.BindingFlags.Instance);
        
        return idProperty?.GetValue(entity);
    }
}
