namespace Pelrilia.Shared.Constants;

public static class ApplicationConstants
{
    public static class RolesClaims
    {
        public const string Admin = "Admin";
        public const string Operator = "Operator";
    }
}
