/*
 * Sends push notifications through Firebase Cloud Messaging using the current tenant's integration
 * record, and skips sending when that record is missing, disabled or inactive. The single-device
 * path builds and sends one message directly. The user and notification paths turn user IDs into
 * stored devices, keep only Android and iOS tokens, and pass them all into the multi-device path,
 * which sends in batches of up to 500 and retries transient failures. Firebase apps are created
 * lazily under a process-wide lock and cached in a static dictionary keyed by tenant, project and
 * a hash of the stored credentials. Failures become per-device results, and push tokens are masked
 * before they are logged.
 */
using Finbuckle.MultiTenant.Abstractions;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// Sends through one FirebaseApp per tenant, FCM project ID and credentials, using the current tenant's integration. Every
/// send path returns one PushNotificationResult per attempted device, and its ErrorMessage always
/// comes from a fixed set of strings.
/// </summary>
public class FcmPushNotificationService(
    IReadRepository<PushNotificationIntegration> integrationRepository,
    IReadRepository<UserMobileDeviceInfo> deviceRepository,
    ICredentialEncryptionService encryptionService,
    ILogger<FcmPushNotificationService> logger,
    ITenantInfo currentTenant,
    IConfiguration configuration) : IPushNotificationProvider, ITransientService
{
    /// <summary>
    /// Used as both the Android sound and the Android channel ID of every message this class
    /// builds.
    /// </summary>
    private const string DEFAULT_CHANNEL_ID = "default";
    private const string PLATFORM_ANDROID = "ANDROID";
    /// <summary>
    /// Caps the number of messages per SendEachAsync call; for example, 1,050 valid devices become
    /// batches of 500, 500 and 50.
    /// </summary>
    private const int MAX_BATCH_SIZE = 500;
    /// <summary>
    /// The check compares this limit against the summed character counts of the data keys and
    /// values.
    /// </summary>
    private const int MAX_DATA_PAYLOAD_SIZE = 4096; // 4KB FCM limit
    /// <summary>
    /// Counts total attempts, so a batch is sent at most three times: the first try plus up to two
    /// retries.
    /// </summary>
    private const int MAX_RETRY_ATTEMPTS = 3;
    /// <summary>
    /// Base delay for retries, doubled on each attempt: 1,000 ms after the first failure and 2,000
    /// ms after the second.
    /// </summary>
    private const int RETRY_DELAY_MS = 1000; // 1 second initial delay

    private readonly IReadRepository<PushNotificationIntegration> _integrationRepository = integrationRepository;
    private readonly IReadRepository<UserMobileDeviceInfo> _deviceRepository = deviceRepository;
    /// <summary>
    /// The tenant's Id scopes the integration lookup and is the first part of the Firebase app
    /// cache key.
    /// </summary>
    private readonly ITenantInfo _currentTenant = currentTenant;

    // Thread-safe cache for Firebase app instances
    private static readonly ConcurrentDictionary<string, FirebaseApp> _appCache = new();
    /// <summary>
    /// Static, so the cache and lock are shared by all instances and tenants in the process. Entries
    /// are keyed by tenant, FcmProjectId and stored credentials, so tenants never share an app.
    /// </summary>
    private static readonly SemaphoreSlim _appCreationLock = new(1, 1);

    /// <summary>
    /// Sends one message without checking the platform or whether the token is blank; the platform
    /// is only copied into the result. The integration lookup runs outside the try, so a repository
    /// exception reaches the caller instead of becoming a failed result.
    /// </summary>
    public async Task<PushNotificationResult> SendToDeviceAsync(
        string pushToken,
        string platform,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Any record the specification returns must also be both enabled and active before
        // anything is sent.
        var integration = await GetFcmIntegrationAsync(cancellationToken);
        if (integration == null || !integration.IsEnabled || !integration.IsActive)
        {
            logger.LogInformation("FCM integration not configured or disabled, skipping push notification for token: {PushToken}",
                MaskToken(pushToken));
            return new PushNotificationResult
            {
                Success = false,
                ErrorMessage = "FCM integration not configured or disabled",
                PushToken = pushToken,
                Platform = platform
            };
        }

        try
        {
            // Failures while getting the app are inside the try. These include a missing project
            // ID, missing credentials and decryption errors. They land in the general catch and
            // produce the generic message.
            var messaging = await GetFirebaseMessagingAsync(integration, cancellationToken);

            // Copies the caller's dictionary, so adding action_url below never changes the
            // caller's data.
            var messageData = data != null ? new Dictionary<string, string>(data) : new Dictionary<string, string>();
            // The title, body and image are set both on the top-level notification and on the
            // Android notification with high priority. No APNs-specific settings are added.
            var message = new FirebaseAdmin.Messaging.Message
            {
                Token = pushToken,
                Notification = new FirebaseAdmin.Messaging.Notification
                {
                    Title = title,
                    Body = body,
                    ImageUrl = imageUrl
                },
                Data = messageData,
                Android = new AndroidConfig
                {
                    Priority = Priority.High,
                    Notification = new AndroidNotification
                    {
                        Title = title,
                        Body = body,
                        ImageUrl = imageUrl,
                        Sound = DEFAULT_CHANNEL_ID,
                        ChannelId = DEFAULT_CHANNEL_ID
                    }
                }
            };

            // Add action URL to data if provided
            if (!string.IsNullOrEmpty(actionUrl))
            {
                // Uses the same key as SendNotificationAsync, and overwrites any action_url the
                // caller put in data.
                messageData["action_url"] = actionUrl;
            }

            // Validate data payload size (FCM limit: 4 KB)
            var dataPayloadSize = message.Data?.Sum(kvp => (kvp.Key?.Length ?? 0) + (kvp.Value?.Length ?? 0)) ?? 0;
            // Example: data {"id": "42"} counts 2 + 2 = 4. A total of exactly 4,096 is still sent;
            // 4,097 returns a failure without calling FCM.
            if (dataPayloadSize > MAX_DATA_PAYLOAD_SIZE)
            {
                logger.LogWarning("Data payload size ({Size} bytes) exceeds FCM limit ({Limit} bytes) for token: {PushToken}",
                    dataPayloadSize, MAX_DATA_PAYLOAD_SIZE, MaskToken(pushToken));
                return new PushNotificationResult
                {
                    Success = false,
                    ErrorMessage = $"Data payload size exceeds FCM limit of {MAX_DATA_PAYLOAD_SIZE} bytes",
                    PushToken = pushToken,
                    Platform = platform
                };
            }

            // SendAsync returns the FCM message ID string, which becomes MessageId on the result.
            var response = await messaging.SendAsync(message);
            logger.LogInformation("FCM notification sent successfully to device: {PushToken}. Message ID: {MessageId}. Title: {Title}",
                MaskToken(pushToken), response, title);

            return new PushNotificationResult
            {
                Success = true,
                MessageId = response,
                PushToken = pushToken,
                Platform = platform
            };
        }
        catch (FirebaseMessagingException ex)
        {
            // The full exception text goes only to the log; the result gets the fixed text chosen
            // from the messaging error code.
            logger.LogError(ex, "Firebase messaging error sending to device: {PushToken}. Error code: {ErrorCode}. Message: {Message}",
                MaskToken(pushToken), ex.MessagingErrorCode, ex.Message);

            return new PushNotificationResult
            {
                Success = false,
                ErrorMessage = GetSafeErrorMessage(ex),
                PushToken = pushToken,
                Platform = platform
            };
        }
        catch (Exception ex)
        {
            // Other exceptions land here, including configuration errors from app creation, and
            // get the generic text rather than a mapped one.
            logger.LogError(ex, "Unexpected error sending FCM notification to device: {PushToken}", MaskToken(pushToken));

            return new PushNotificationResult
            {
                Success = false,
                ErrorMessage = "An error occurred while sending the notification",
                PushToken = pushToken,
                Platform = platform
            };
        }
    }

    /// <summary>
    /// When the integration is unusable, it returns one failed result per input device, valid or
    /// not. Otherwise only devices that pass the filter get results, in input order, and the rest
    /// are dropped without a result.
    /// </summary>
    public async Task<List<PushNotificationResult>> SendToDevicesAsync(
        IEnumerable<(string pushToken, string platform)> devices,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        var integration = await GetFcmIntegrationAsync(cancellationToken);
        if (integration == null || !integration.IsEnabled || !integration.IsActive)
        {
            return devices.Select(d => new PushNotificationResult
            {
                Success = false,
                ErrorMessage = "FCM integration not configured or disabled",
                PushToken = d.pushToken,
                Platform = d.platform
            }).ToList();
        }

        // Keeps non-blank tokens whose platform matches case-insensitively, so "android", "Ios"
        // and "iPhone" pass and "web" or a null platform is dropped.
        var validDevices = devices.Where(d => !string.IsNullOrWhiteSpace(d.pushToken) &&
                                              (d.platform?.ToUpperInvariant() == PLATFORM_ANDROID ||
                                               d.platform?.ToUpperInvariant() == "IOS" ||
                                               d.platform?.ToUpperInvariant() == "IPHONE")).ToList();
        // With nothing valid to send, it returns an empty list even though the integration is
        // usable.
        if (!validDevices.Any())
        {
            logger.LogWarning("No valid devices provided for FCM notification");
            return new List<PushNotificationResult>();
        }

        logger.LogInformation("Sending FCM notification '{Title}' to {DeviceCount} device(s)",
            title, validDevices.Count);

        // The outer catch covers everything below. If an exception escapes the batch loop, every
        // valid device is reported as failed, including those in batches already sent.
        try
        {
            var messaging = await GetFirebaseMessagingAsync(integration, cancellationToken);

            // Build message once (shared across all batches)
            var baseData = data != null ? new Dictionary<string, string>(data) : new Dictionary<string, string>();
            // action_url is merged into the shared copy before the size check, so it counts toward
            // the 4,096 limit.
            if (!string.IsNullOrEmpty(actionUrl))
            {
                baseData["action_url"] = actionUrl;
            }

            // Validate data payload size (FCM limit: 4 KB)
            var dataPayloadSize = baseData.Sum(kvp => (kvp.Key?.Length ?? 0) + (kvp.Value?.Length ?? 0));
            // An oversized payload fails every valid device without making any request to FCM.
            if (dataPayloadSize > MAX_DATA_PAYLOAD_SIZE)
            {
                return validDevices.Select(d => new PushNotificationResult
                {
                    Success = false,
                    ErrorMessage = $"Data payload size exceeds FCM limit of {MAX_DATA_PAYLOAD_SIZE} bytes",
                    PushToken = d.pushToken,
                    Platform = d.platform
                }).ToList();
            }

            // Each message gets its own copy of the shared data, so no two messages share one
            // dictionary.
            Func<(string pushToken, string platform), FirebaseAdmin.Messaging.Message> createMessage = d => new FirebaseAdmin.Messaging.Message
            {
                Token = d.pushToken,
                Notification = new FirebaseAdmin.Messaging.Notification
                {
                    Title = title,
                    Body = body,
                    ImageUrl = imageUrl
                },
                Data = new Dictionary<string, string>(baseData),
                Android = new AndroidConfig
                {
                    Priority = Priority.High,
                    Notification = new AndroidNotification
                    {
                        Title = title,
                        Body = body,
                        ImageUrl = imageUrl,
                        Sound = DEFAULT_CHANNEL_ID,
                        ChannelId = DEFAULT_CHANNEL_ID
                    }
                }
            };

            // Batching: FCM has a 500-device limit per multicast message
            // Group devices into batches of 500
            var deviceBatches = validDevices
                .Select((device, index) => new { device, index })
                .GroupBy(x => x.index / MAX_BATCH_SIZE)
                .Select(g => g.Select(x => x.device).ToList())
                .ToList();

            // Collects results in batch order. Because the index-based grouping keeps input order,
            // this list lines up with validDevices.
            var allResults = new List<PushNotificationResult>();

            foreach (var deviceBatch in deviceBatches)
            {
                // Messages are built in the same order as deviceBatch, which lets the responses be
                // mapped back by position below.
                var messages = deviceBatch.Select(createMessage).ToList();

                // Send batch with retry logic for transient errors
                BatchResponse? response = null;
                Exception? lastException = null;

                // attempt runs 0, 1, 2; the break after a successful send or a non-transient error
                // ends the loop early.
                for (int attempt = 0; attempt < MAX_RETRY_ATTEMPTS; attempt++)
                {
                    try
                    {
                        // Per-token failures come back inside the BatchResponse rather than as
                        // exceptions, so retries apply only when the whole call throws.
                        response = await messaging.SendEachAsync(messages);
                        break; // Success, exit retry loop
                    }
                    catch (Exception ex) when (IsTransientError(ex) && attempt < MAX_RETRY_ATTEMPTS - 1)
                    {
                        // The filter only lets the first two attempts retry. A transient error on
                        // the third attempt falls to the next catch and is logged as
                        // non-transient.
                        lastException = ex;
                        // Example: attempt 0 waits 1000 * 2^0 = 1,000 ms, and attempt 1 waits 1000
                        // * 2^1 = 2,000 ms.
                        var delayMs = RETRY_DELAY_MS * (int)Math.Pow(2, attempt); // Exponential backoff: 1s, 2s
                        logger.LogWarning(ex,
                            "Transient FCM error sending batch (attempt {Attempt}/{MaxAttempts}), retrying in {Delay}ms",
                            attempt + 1, MAX_RETRY_ATTEMPTS, delayMs);
                        // A cancellation during this wait throws out of the loop to the outer
                        // catch, which marks every valid device as failed.
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // Reached for non-retryable errors and for the final attempt; response
                        // stays null, so the whole batch is reported as failed.
                        lastException = ex;
                        logger.LogError(ex, "Non-transient error sending FCM batch (attempt {Attempt}/{MaxAttempts})",
                            attempt + 1, MAX_RETRY_ATTEMPTS);
                        break; // Non-transient error, don't retry
                    }
                }

                // If all retries failed, return error results for all devices in batch
                if (response == null)
                {
                    // response is null only if every attempt in the loop threw, so lastException
                    // is set and the null-forgiving use below holds.
                    logger.LogError(lastException, "Failed to send FCM batch after {Attempts} attempts", MAX_RETRY_ATTEMPTS);
                    var errorResults = deviceBatch.Select(d => new PushNotificationResult
                    {
                        Success = false,
                        ErrorMessage = GetSafeErrorMessage(lastException!),
                        PushToken = d.pushToken,
                        Platform = d.platform
                    }).ToList();
                    allResults.AddRange(errorResults);
                    continue;
                }

                // Map responses back to results
                var results = response.Responses.Select((r, index) => new PushNotificationResult
                {
                    Success = r.IsSuccess,
                    MessageId = r.MessageId,
                    ErrorMessage = r.Exception != null ? GetSafeErrorMessage(r.Exception) : null,
                    PushToken = deviceBatch[index].pushToken,
                    Platform = deviceBatch[index].platform
                }).ToList();

                // Results were built by position: the nth response belongs to deviceBatch[n].
                // ErrorMessage is null for successful sends.
                allResults.AddRange(results);

                var successCount = results.Count(r => r.Success);
                var failureCount = results.Count(r => !r.Success);

                logger.LogInformation(
                    "FCM batch sent: {Total} total, {Success} successful, {Failure} failed",
                    results.Count, successCount, failureCount);

                // Log details for failed tokens
                var failedTokens = results.Where(r => !r.Success).Select(r => new
                {
                    Token = MaskToken(r.PushToken),
                    r.Platform,
                    r.ErrorMessage
                }).ToList();

                // Failed tokens are masked before they are serialized to JSON, so the warning
                // carries no full token.
                if (failedTokens.Any())
                {
                    logger.LogWarning("Failed to send to {FailedCount} device(s): {FailedTokens}",
                        failedTokens.Count, JsonSerializer.Serialize(failedTokens));
                }
            }

            // Holds one result per valid device, in input order, with failed batches included as
            // error results.
            return allResults;
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Unexpected error sending FCM notification to {DeviceCount} device(s). Marking all as failed.",
                validDevices.Count);

            // Here the mapped message is used, so an InvalidOperationException from app setup
            // reads "Notification service configuration error".
            return validDevices.Select(d => new PushNotificationResult
            {
                Success = false,
                ErrorMessage = GetSafeErrorMessage(ex),
                PushToken = d.pushToken,
                Platform = d.platform
            }).ToList();
        }
    }

    /// <summary>
    /// The repository call is outside any try, so a query failure reaches the caller. The token
    /// check uses IsNullOrEmpty, so a whitespace-only token passes here and is then dropped by
    /// SendToDevicesAsync.
    /// </summary>
    public async Task<List<PushNotificationResult>> SendToUserAsync(
        string userId,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        var deviceResults = await _deviceRepository.ListAsync(
            new GetUserDevicesWithPushTokensSpecification(userId),
            cancellationToken);

        // Filter for Android and iOS devices
        var devices = deviceResults
            .Where(d => !string.IsNullOrEmpty(d.PushToken) &&
                        (d.Platform?.ToUpperInvariant() == PLATFORM_ANDROID ||
                         d.Platform?.ToUpperInvariant() == "IOS" ||
                         d.Platform?.ToUpperInvariant() == "IPHONE"))
            .Select(d => (pushToken: d.PushToken!, platform: d.Platform ?? "UNKNOWN"))
            .ToList();

        // These counts are only for the log line; SendToDevicesAsync filters again on its own.
        var androidCount = devices.Count(d => d.platform?.ToUpperInvariant() == PLATFORM_ANDROID);
        var iosCount = devices.Count(d => d.platform?.ToUpperInvariant() == "IOS" || 
                                          d.platform?.ToUpperInvariant() == "IPHONE");

        logger.LogInformation(
            "Sending FCM notification to user {UserId}. Found {DeviceCount} device(s) (Android: {AndroidCount}, iOS: {IosCount})",
            userId, devices.Count, androidCount, iosCount);

        // A user with no matching devices still reaches SendToDevicesAsync, which returns an empty
        // list, or one result per device when the integration is unusable.
        return await SendToDevicesAsync(devices, title, body, data, imageUrl, actionUrl, cancellationToken);
    }

    /// <summary>
    /// A null sequence or one holding only blank IDs gives an empty list. Duplicate IDs are not
    /// removed, so a user listed twice is queried twice and their devices are sent to twice.
    /// </summary>
    public async Task<List<PushNotificationResult>> SendToUsersAsync(
        IEnumerable<string> userIds,
        string title,
        string? body = null,
        Dictionary<string, string>? data = null,
        string? imageUrl = null,
        string? actionUrl = null,
        CancellationToken cancellationToken = default)
    {
        var userIdList = userIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList() ?? new List<string>();

        if (!userIdList.Any())
        {
            logger.LogWarning("No valid user IDs provided for FCM notification");
            return new List<PushNotificationResult>();
        }

        logger.LogInformation("Sending FCM notification to {UserCount} user(s)", userIdList.Count);

        var deviceResults = new List<List<UserMobileDeviceInfo>>();
        // Queries run one after another, one per user, and are stored in the same order as
        // userIdList.
        foreach (var userId in userIdList)
        {
            var results = await _deviceRepository.ListAsync(
                new GetUserDevicesWithPushTokensSpecification(userId),
                cancellationToken);
            deviceResults.Add(results);
        }

        // Filter devices per user and log
        var allDevices = new List<(string pushToken, string platform)>();
        // Index i pairs each user ID with its own query result in deviceResults.
        for (int i = 0; i < userIdList.Count; i++)
        {
            var userId = userIdList[i];
            var userDevices = deviceResults[i]
                .Where(d => !string.IsNullOrEmpty(d.PushToken) &&
                            (d.Platform?.ToUpperInvariant() == PLATFORM_ANDROID ||
                             d.Platform?.ToUpperInvariant() == "IOS" ||
                             d.Platform?.ToUpperInvariant() == "IPHONE"))
                .Select(d => (pushToken: d.PushToken!, platform: d.Platform ?? "UNKNOWN"))
                .ToList();

            // Users with no matching devices are skipped in the log but still add nothing to
            // allDevices.
            if (userDevices.Any())
            {
                var androidCount = userDevices.Count(d => d.platform?.ToUpperInvariant() == PLATFORM_ANDROID);
                var iosCount = userDevices.Count(d => d.platform?.ToUpperInvariant() == "IOS" ||
                                                      d.platform?.ToUpperInvariant() == "IPHONE");
                logger.LogInformation(
                    "User {UserId} has {DeviceCount} device(s) (Android: {AndroidCount}, iOS: {IosCount})",
                    userId, userDevices.Count, androidCount, iosCount);
            }

            allDevices.AddRange(userDevices);
        }

        var totalAndroidCount = allDevices.Count(d => d.platform?.ToUpperInvariant() == PLATFORM_ANDROID);
        var totalIosCount = allDevices.Count(d => d.platform?.ToUpperInvariant() == "IOS" ||
                                                  d.platform?.ToUpperInvariant() == "IPHONE");

        logger.LogInformation(
            "Total devices across all users: {TotalDeviceCount} (Android: {AndroidCount}, iOS: {IosCount})",
            allDevices.Count, totalAndroidCount, totalIosCount);

        // All users' devices go out as one combined send, so batching spans user boundaries.
        return await SendToDevicesAsync(allDevices, title, body, data, imageUrl, actionUrl, cancellationToken);
    }

    /// <summary>
    /// Returns an empty list for an inactive notification or one with push disabled, without
    /// looking up the integration.
    /// </summary>
    public async Task<List<PushNotificationResult>> SendNotificationAsync(
        Pelrilia.Domain.Schema.Notification notification,
        CancellationToken cancellationToken = default)
    {
        if (!notification.IsPushEnabled || !notification.IsActive)
        {
            return new List<PushNotificationResult>();
        }

        // Builds the data payload; type falls back to "Broadcast" when the notification has none.
        var data = new Dictionary<string, string>
        {
            ["notification_id"] = notification.Id.ToString(),
            ["type"] = notification.Type ?? "Broadcast"
        };

        if (!string.IsNullOrEmpty(notification.MessageType))
        {
            data["msg_type"] = notification.MessageType;
        }

        if (!string.IsNullOrEmpty(notification.Module))
        {
            data["module"] = notification.Module;
        }

        if (!string.IsNullOrEmpty(notification.ActionUrl))
        {
            data["action_url"] = notification.ActionUrl;
        }

        if (notification.Payload != null)
        {
            // EnumerateObject requires the payload root to be a JSON object; any other kind
            // throws, and nothing in this method catches it.
            var payload = notification.Payload.RootElement;
            foreach (var prop in payload.EnumerateObject())
            {
                // String values are used as-is, null becomes empty, and other kinds use their raw
                // JSON text. Payload keys are written last, so they replace notification_id, type,
                // msg_type, module or action_url when the names collide.
                data[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                    JsonValueKind.Null => string.Empty,
                    _ => prop.Value.GetRawText()
                };
            }
        }

        // Targeting checks TargetUserIds first, then TargetRoles, then falls back to broadcast;
        // only the first branch produces recipients.
        var targetUserIds = new List<string>();

        if (notification.TargetUserIds != null)
        {
            var userIdsElement = notification.TargetUserIds.RootElement;
            // Expects an array of strings. Null elements become null and are filtered out, while a
            // number or another non-string element makes GetString throw.
            var userIdStrings = userIdsElement.EnumerateArray()
                .Select(e => e.GetString())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            targetUserIds.AddRange(userIdStrings!);
        }
        else if (notification.TargetRoles != null)
        {
            logger.LogWarning("Role-based push notification targeting not yet implemented");
        }
        else
        {
            logger.LogWarning("Broadcast push notifications not yet implemented");
        }

        // Role, broadcast and empty-array cases end here with an empty list, before any device
        // query.
        if (!targetUserIds.Any())
        {
            return new List<PushNotificationResult>();
        }

        // When ActionUrl is non-empty, SendToDevicesAsync writes it to action_url again, replacing
        // any action_url that came from the payload.
        return await SendToUsersAsync(
            targetUserIds,
            notification.Title,
            notification.Body,
            data,
            notification.ImageUrl,
            notification.ActionUrl,
            cancellationToken);
    }

    /// <summary>
    /// With no tenant, the specification gets a null Id. If several records match, the first one in
    /// repository order is used.
    /// </summary>
    private async Task<PushNotificationIntegration?> GetFcmIntegrationAsync(CancellationToken cancellationToken)
    {
        var spec = new GetFcmIntegrationByTenantSpecification(_currentTenant?.Id);
        var integrations = await _integrationRepository.ListAsync(spec, cancellationToken);
        return integrations.FirstOrDefault();
    }

    private async Task<FirebaseApp> GetOrCreateFirebaseAppAsync(
        PushNotificationIntegration integration,
        CancellationToken cancellationToken)
    {
        // The check runs before the cache lookup, so a missing project ID throws even if an app
        // was cached for this tenant.
        if (string.IsNullOrEmpty(integration.FcmProjectId))
        {
            throw new InvalidOperationException("FCM ProjectId is required");
        }

        // Create unique app name based on tenant, project ID and credentials to avoid conflicts
        var credentialHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(integration.FcmServiceAccountJson ?? string.Empty)));
        // Example name: "t1:my-project:" followed by 64 uppercase hex digits. The hash covers the
        // stored, still-encrypted value, so changed credentials give a new name and a new app, and
        // old entries stay in the cache.
        var appName = $"{_currentTenant?.Id}:{integration.FcmProjectId}:{credentialHash}";

        // Check cache first
        if (_appCache.TryGetValue(appName, out var cachedApp))
        {
            // The fast path reads the concurrent dictionary without taking the lock.
            logger.LogDebug("Using cached Firebase app instance: {AppName}", appName);
            return cachedApp;
        }

        // Use lock to prevent concurrent app creation attempts
        await _appCreationLock.WaitAsync(cancellationToken);
        // The semaphore is a single process-wide lock, so app creation for all tenants runs one at
        // a time; finally always releases it.
        try
        {
            // Double-check cache after acquiring lock
            if (_appCache.TryGetValue(appName, out cachedApp))
            {
                // Another caller may have created the app while this one waited for the lock, so
                // the cache is checked again.
                logger.LogDebug("Firebase app was created by another thread, using cached instance: {AppName}", appName);
                return cachedApp;
            }

            // Only the service-account path can build an app. It decrypts the stored JSON and
            // scopes the Google credential to Firebase Messaging.
            if (!string.IsNullOrEmpty(integration.FcmServiceAccountJson))
            {
                var decryptedJson = encryptionService.Decrypt(integration.FcmServiceAccountJson);
                var credential = GoogleCredential.FromJson(decryptedJson)
                    .CreateScoped("https://www.googleapis.com/auth/firebase.messaging");

                // Check if app already exists
                var existingApp = FirebaseApp.GetInstance(appName);
                // FirebaseApp keeps its own registry of apps by name. An app with this name can
                // exist there without a cache entry, and creating it again would fail, so the
                // existing one is reused and cached.
                if (existingApp != null)
                {
                    logger.LogInformation("Reusing existing Firebase app instance: {AppName}", appName);
                    _appCache.TryAdd(appName, existingApp);
                    return existingApp;
                }

                // The app is registered under appName, with its HTTP client factory built from the
                // FcmSettings:BaseUrl setting.
                var firebaseApp = FirebaseApp.Create(new AppOptions
                {
                    Credential = credential,
                    ProjectId = integration.FcmProjectId,
                    HttpClientFactory = FcmHttpClientFactory.For(configuration["FcmSettings:BaseUrl"])
                }, appName);

                // Cache the new app
                _appCache.TryAdd(appName, firebaseApp);
                logger.LogInformation("Created new Firebase app instance: {AppName}", appName);

                return firebaseApp;
            }

            // Fallback to server key (legacy FCM API)
            if (!string.IsNullOrEmpty(integration.FcmServerKey))
            {
                // A server key alone is not enough: the warning is logged and the call still
                // throws.
                logger.LogWarning("Using FCM server key - consider migrating to service account JSON");
                throw new InvalidOperationException("Service account JSON is required for Firebase Admin SDK");
            }

            // Reached when neither a service account JSON nor a server key is stored.
            throw new InvalidOperationException("FCM credentials not configured");
        }
        finally
        {
            _appCreationLock.Release();
        }
    }

    private async Task<FirebaseMessaging> GetFirebaseMessagingAsync(
        PushNotificationIntegration integration,
        CancellationToken cancellationToken)
    {
        var app = await GetOrCreateFirebaseAppAsync(integration, cancellationToken);
        // Returns the messaging client for this specific tenant's app, so sends use that tenant's
        // credentials.
        return FirebaseMessaging.GetMessaging(app);
    }

    /// <summary>
    /// Examples: null or empty gives "null"; a 15-character token gives its first 10 characters
    /// plus "..."; "abcdefghijklmnopqrstuvwxyz" gives "abcdefghij...wxyz".
    /// </summary>
    private static string MaskToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return "null";
        if (token.Length <= 20) return token[..Math.Min(10, token.Length)] + "...";
        return token[..10] + "..." + token[^4..];
    }

    /// <summary>
    /// Extracts a safe error message that doesn't expose internal details (CWE-209 prevention)
    /// </summary>
    private static string GetSafeErrorMessage(Exception ex)
    {
        if (ex == null) return "Unknown error occurred";

        // Maps exceptions to fixed user-facing text. For example, Unregistered gives "Device token
        // is no longer valid", Internal falls to "Failed to send notification", and subclasses
        // such as ArgumentNullException match their base-type arms.
        return ex switch
        {
            FirebaseMessagingException fcmEx => fcmEx.MessagingErrorCode switch
            {
                MessagingErrorCode.InvalidArgument => "Invalid notification parameters",
                MessagingErrorCode.Unregistered => "Device token is no longer valid",
                MessagingErrorCode.SenderIdMismatch => "Token doesn't match the sender",
                MessagingErrorCode.QuotaExceeded => "Notification quota exceeded",
                MessagingErrorCode.Unavailable => "FCM service temporarily unavailable",
                _ => "Failed to send notification"
            },
            ArgumentException => "Invalid notification parameters",
            InvalidOperationException => "Notification service configuration error",
            _ => "An error occurred while sending the notification"
        };
    }

    /// <summary>
    /// Determines if an exception represents a transient error that should be retried
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        // Retries only the FCM Unavailable and Internal codes, HTTP request failures and
        // TaskCanceledException, which HttpClient also throws on timeouts. QuotaExceeded and all
        // other errors are not retried.
        return ex switch
        {
            FirebaseMessagingException fcmEx =>
                fcmEx.MessagingErrorCode == MessagingErrorCode.Unavailable ||
                fcmEx.MessagingErrorCode == MessagingErrorCode.Internal,
            HttpRequestException => true,
            TaskCanceledException => true,
            _ => false
        };
    }
}
