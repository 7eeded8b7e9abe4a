/*
 * A shared base that gives every notification controller the NotificationsApi and
 * ApiVersionNeutral attributes.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Notifications;

[NotificationsApi]
[ApiVersionNeutral]
public abstract class NotificationsBaseController : BaseApiController
{
}
