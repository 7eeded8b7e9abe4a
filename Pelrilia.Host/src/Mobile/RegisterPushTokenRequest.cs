namespace Pelrilia.Host.Controllers.Mobile;

/// <summary>
/// Register push token request.
/// </summary>
public class RegisterPushTokenRequest
{
    public string DeviceId { get; set; }
    public string PushToken { get; set; }
    public string? Platform { get; set; }
}
