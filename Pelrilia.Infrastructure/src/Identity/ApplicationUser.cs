using Microsoft.AspNetCore.Identity;

namespace Pelrilia.Infrastructure.Identity;

public class ApplicationUser : IdentityUser
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime RefreshTokenExpiryTime { get; set; }

    /// <summary>The user's object id at an outside identity provider, if any.</summary>
    public string? ObjectId { get; set; }

    /// <summary>The operator the user belongs to (a Guid as text); null for platform users.</summary>
    public string? OperatorId { get; set; }

    public bool IsMobileUser { get; set; }

    /// <summary>Which StoredUserEmailLane the stored NormalizedEmail belongs to.</summary>
    public byte EmailUniquenessLane { get; set; }
}
