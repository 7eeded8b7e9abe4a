/*
 * Shared string constants naming the code and userId query string parameters.
 */
namespace Pelrilia.Infrastructure.Common;

public static class QueryStringKeys
{
    public const string Code = "code";
    public const string UserId = "userId";
}
