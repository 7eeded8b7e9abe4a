using Google.Apis.Http;

namespace Pelrilia.Infrastructure.PushNotifications;

/// <summary>
/// FirebaseAdmin's HTTP client factory. With FcmSettings:BaseUrl set, the calls FirebaseAdmin makes
/// to https://fcm.googleapis.com/ go to that address instead (e.g. a stand-in); unset, nothing changes.
/// </summary>
internal sealed class FcmHttpClientFactory(Uri baseUrl) : HttpClientFactory
{
    public static HttpClientFactory For(string? baseUrl) =>
        string.IsNullOrEmpty(baseUrl) ? new HttpClientFactory() : new FcmHttpClientFactory(new Uri(baseUrl.TrimEnd('/') + "/"));

    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) =>
        new Redirect(baseUrl) { InnerHandler = base.CreateHandler(args) };

    private sealed class Redirect(Uri baseUrl) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri?.Host == "fcm.googleapis.com")
            {
                request.RequestUri = new Uri(baseUrl, request.RequestUri.PathAndQuery.TrimStart('/'));
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
