using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Identity.Tokens;

/// <summary>
/// Operator metadata embedded in JWTs issued to mobile-host users.
/// Used by the mobile app to apply operator branding after sign-in.
/// </summary>
public record TokenOperatorDto(
    Guid Id,
    string Name,
    string Code,
    string Country,
    string? Timezone,
    string? LogoUrl,
    string? MobileBackgroundUrl,
    string? TabletBackgroundUrl,
    string? PrimaryColor,
    string? SecondaryColor,
    string? AccentColor,
    string? Tagline,
    bool IsActive,
    bool DocumentDownloadEnabled,
    MobileAppTabLabelsDto? MobileTabLabels,
    Guid? IntegrationId);
