/*
 * String constants naming contact kinds: operator, quick and emergency.
 */
namespace Pelrilia.Domain.Schema;

public static class ContactType
{
    public const string Operator  = "Operator";
    public const string Quick     = "Quick";
    public const string Emergency = "Emergency";
}
