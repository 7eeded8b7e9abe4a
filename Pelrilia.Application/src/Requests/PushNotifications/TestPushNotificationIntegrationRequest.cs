/*
 * Asks for a test of the integration with the given Id, optionally against a supplied push token
 * and platform. TestPushNotificationResult reports Success together with a Message or an Error.
 */
namespace Pelrilia.Application.Requests.PushNotifications;

public class TestPushNotificationIntegrationRequest : IRequest<TestPushNotificationResult>
{
    public Guid Id { get; set; }
    public string? TestPushToken { get; set; }
    public string? TestPlatform { get; set; }
}

public class TestPushNotificationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
}
