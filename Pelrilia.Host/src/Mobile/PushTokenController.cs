/*
 * Lets a signed-in caller attach a push token to one of their own device records that already
 * exists. The handler checks the body, finds the device by the current user ID and the device ID,
 * and sets the token and, if one is given, the platform. It then saves the device through the
 * repository. It never creates a device record, so a missing record ends in a 404.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Common.Response;
using Pelrilia.Domain.Schema;
using Pelrilia.Host.Controllers.Notifications;

namespace Pelrilia.Host.Controllers.Mobile;

public class PushTokenController : NotificationsBaseController
{
    private readonly IRepository<UserMobileDeviceInfo> _deviceRepository;
    private readonly ICurrentUser _currentUser;

    public PushTokenController(
        IRepository<UserMobileDeviceInfo> deviceRepository,
        ICurrentUser currentUser)
    {
        _deviceRepository = deviceRepository;
        _currentUser = currentUser;
    }

    [HttpPost("register")]
    [Authorize]
    [OpenApiOperation("Register or update push token for the current user's device.", "")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> RegisterPushTokenAsync(
        [FromBody] RegisterPushTokenRequest request)
    {
        // Both fields must be non-empty, and null and "" are both rejected; Platform is optional
        // and is not checked here.
        if (string.IsNullOrEmpty(request.DeviceId) || string.IsNullOrEmpty(request.PushToken))
        {
            return BadRequest(ApiResponse.Error("Device ID and Push Token are required."));
        }

        // The user ID is turned into a string because it is compared with the string UserId on
        // each stored device.
        var userId = _currentUser.GetUserId().ToString();

        // Find the device
        var device = (await _deviceRepository.ListAsync()).FirstOrDefault(d => 
            d.UserId == userId && 
            d.DeviceId == request.DeviceId);

        // A match needs both the caller's user ID and the device ID, so the same device ID stored
        // under another user counts as not found.
        if (device == null)
        {
            return NotFound(ApiResponse.Error("Device not found. Please login first to register your device."));
        }

        // Update push token
        device.UpdatePushToken(request.PushToken);
        // A null or empty Platform leaves the stored value as it is, so clients may leave it out.
        if (!string.IsNullOrEmpty(request.Platform))
        {
            device.Platform = request.Platform;
        }

        // The new token and platform are only set on the device object in memory until this call
        // writes them back.
        await _deviceRepository.UpdateAsync(device);

        return Ok(ApiResponse.Success("Push token registered successfully."), "Operation completed successfully.");
    }
}
