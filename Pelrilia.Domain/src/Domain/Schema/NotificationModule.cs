/*
 * String constants naming notification modules, each equal to its field name.
 */
namespace Pelrilia.Domain.Schema;

/// <summary>
/// Const values are copied into calling assemblies at compile time, so changing one requires
/// rebuilding those callers.
/// </summary>
public static class NotificationModule
{
    public const string Contact      = "Contact";
    public const string Link         = "Link";
    public const string Form         = "Form";
    public const string Training     = "Training";
    public const string Publication  = "Publication";
    public const string General      = "General";
    public const string Integration  = "Integration";
    public const string Dashboard    = "Dashboard";
    public const string Tagline      = "Tagline";
}
