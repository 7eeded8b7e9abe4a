/*
 * Groups application constants; the nested role-claims class declares no members.
 */
namespace Pelrilia.Shared.Constants;

public static class ApplicationConstants
{
    public static class RolesClaims
    {
    }
}
