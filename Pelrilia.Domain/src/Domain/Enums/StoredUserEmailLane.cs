namespace Pelrilia.Domain.Enums;

/// <summary>
/// Values of ApplicationUser.EmailUniquenessLane. Lane 0 (the default) is the plain address.
/// </summary>
public static class StoredUserEmailLane
{
    public const byte Default = 0;
    public const byte Administrator = 1;
    public const byte Operator = 2;
}
