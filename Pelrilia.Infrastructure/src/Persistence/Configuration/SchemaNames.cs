/*
 * Holds the database schema names that entity configurations pass to ToTable, as
 * LoginHistoryConfig does.
 */
namespace Pelrilia.Infrastructure.Persistence.Configuration;

internal static class SchemaNames
{
    public static string Auditing = "Auditing";
    public static string Pelrilia = "Pelrilia";

    public static string Identity = "Identity";

    public static string MultiTenancy = "MultiTenancy";
}
