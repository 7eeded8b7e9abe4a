/*
 * Returns one page of push notifications, each enriched with its operator name and a recipient
 * list built from its stored target user IDs. The handler first settles which operator to filter
 * by from the caller's role. It then runs a paged list query and a separate unpaged count with the
 * same filters. Next it gathers target user IDs from all loaded notifications, loads their mobile
 * devices in one tenant-scoped query, and fetches user details one at a time. Finally it expands
 * each target into one recipient row per distinct device platform.
 */
using Mapster;
using System.Text.Json;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Identity.Users;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.PushNotifications;

public class GetPushNotificationsRequestHandler(
    IReadRepository<Notification> repository,
    IReadRepository<UserMobileDeviceInfo> deviceRepository,
    IUserService userService,
    ICurrentUser currentUser)
    : IRequestHandler<GetPushNotificationsRequest, PaginationResponse<NotificationDto>>
{
    public async Task<PaginationResponse<NotificationDto>> Handle(
        GetPushNotificationsRequest request,
        CancellationToken cancellationToken)
    {
        var operatorId = request.OperatorId;

        // Admins may request any operator. When they pass none, the operator ID from their own
        // claims is used if it parses as a Guid; otherwise no operator filter applies.
        if (currentUser.IsInRole("Admin"))
        {
            if (!operatorId.HasValue)
            {
                var claimOperatorId = currentUser.GetOperatorId();
                if (!string.IsNullOrEmpty(claimOperatorId) && Guid.TryParse(claimOperatorId, out var parsedOperatorId))
                {
                    operatorId = parsedOperatorId;
                }
            }
        }
        else
        {
            // Non-admins are pinned to their own operator. Requesting another one throws
            // UnauthorizedException, and omitting it quietly uses theirs.
            var userOperatorId = await PushNotificationOperatorAccess.ResolveCurrentUserOperatorIdAsync(currentUser, userService, cancellationToken);
            if (operatorId.HasValue && operatorId.Value != userOperatorId)
            {
                throw new UnauthorizedException("You can only view push notifications for your own operator.");
            }

            operatorId = userOperatorId;
        }

        // Non-positive paging values fall back to defaults: PageNumber 0 with PageSize -5 becomes
        // page 1 with size 10.
        var pageNumber = request.PageNumber <= 0 ? 1 : request.PageNumber;
        var pageSize = request.PageSize <= 0 ? 10 : request.PageSize;

        var spec = new GetPushNotificationsSpecification(
            operatorId,
            request.Type,
            request.MessageType,
            request.Module,
            request.IsActive,
            request.FromDate,
            request.ToDate,
            currentUser.GetTenant(),
            pageNumber,
            pageSize);

        var countSpec = new GetPushNotificationsCountSpecification(
            operatorId,
            request.Type,
            request.MessageType,
            request.Module,
            request.IsActive,
            request.FromDate,
            request.ToDate,
            currentUser.GetTenant());

        var notifications = await repository.ListAsync(spec, cancellationToken);
        // The count comes from the unpaged specification, so it is the total across all pages, not
        // the length of this page.
        var count = await repository.CountAsync(countSpec, cancellationToken);

        var dtos = notifications.Adapt<List<NotificationDto>>();

        // A set removes IDs shared between notifications, so each user's devices and details are
        // fetched once.
        var allUserIds = new HashSet<string>();
        foreach (var notification in notifications)
        {
            if (notification.TargetUserIds != null)
            {
                // TargetUserIds must have a JSON array of strings at its root; EnumerateArray and
                // GetString throw on other shapes. Null or empty entries are dropped.
                var userIds = notification.TargetUserIds.RootElement.EnumerateArray()
                    .Select(e => e.GetString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                foreach (var userId in userIds)
                {
                    allUserIds.Add(userId!);
                }
            }
        }

        var devicesByUserId = new Dictionary<string, List<UserMobileDeviceInfo>>();
        // Skipped when no notification has targets, so no empty device query is issued.
        if (allUserIds.Any())
        {
            var devicesSpec = new GetDevicesByUserIdsSpecification(allUserIds.ToList(), currentUser.GetTenant());
            var devices = await deviceRepository.ListAsync(devicesSpec, cancellationToken);
            foreach (var device in devices)
            {
                // Groups devices by UserId, creating each list the first time that user appears.
                if (!devicesByUserId.ContainsKey(device.UserId))
                {
                    devicesByUserId[device.UserId] = new List<UserMobileDeviceInfo>();
                }

                devicesByUserId[device.UserId].Add(device);
            }
        }

        var usersById = new Dictionary<string, UserDetailsDto>();
        if (allUserIds.Any())
        {
            foreach (var userId in allUserIds)
            {
                // A user who cannot be loaded is left out of usersById, so that user's recipient
                // rows keep the ID but have a null name and email.
                try
                {
                    var user = await userService.GetAsync(userId, cancellationToken);
                    usersById[userId] = user;
                }
                catch
                {
                }
            }
        }

        foreach (var dto in dtos)
        {
            // Matches each DTO back to its entity by Id. This reads the Operator loaded by the
            // specification's Include and the raw TargetUserIds.
            var notificationEntity = notifications.FirstOrDefault(n => n.Id == dto.Id);
            dto.OperatorName = notificationEntity?.Operator?.Name;

            // Notifications without TargetUserIds keep whatever Recipients the mapping produced.
            if (notificationEntity?.TargetUserIds != null)
            {
                var targetUserIds = notificationEntity.TargetUserIds.RootElement.EnumerateArray()
                    .Select(e => e.GetString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                var recipients = new List<NotificationRecipientDto>();

                foreach (var userId in targetUserIds)
                {
                    var user = usersById.GetValueOrDefault(userId!);
                    var userDevices = devicesByUserId.GetValueOrDefault(userId!, new List<UserMobileDeviceInfo>());

                    // One row per distinct non-empty platform. A user with two devices on platform
                    // A and one on platform B yields two rows. A user with no devices, or no
                    // platform values, yields one row with a null Platform.
                    var platforms = userDevices
                        .Where(d => !string.IsNullOrEmpty(d.Platform))
                        .Select(d => d.Platform)
                        .Distinct()
                        .ToList();

                    if (platforms.Any())
                    {
                        foreach (var platform in platforms)
                        {
                            // UserName joins the first and last names and trims the result, so a
                            // missing last name leaves no trailing space.
                            recipients.Add(new NotificationRecipientDto
                            {
                                UserId = userId!,
                                UserName = user != null ? $"{user.FirstName} {user.LastName}".Trim() : null,
                                UserEmail = user?.Email,
                                Platform = platform
                            });
                        }
                    }
                    else
                    {
                        recipients.Add(new NotificationRecipientDto
                        {
                            UserId = userId!,
                            UserName = user != null ? $"{user.FirstName} {user.LastName}".Trim() : null,
                            UserEmail = user?.Email,
                            Platform = null
                        });
                    }
                }

                dto.Recipients = recipients;
            }
        }

        return new PaginationResponse<NotificationDto>(dtos, count, pageNumber, pageSize);
    }
}
