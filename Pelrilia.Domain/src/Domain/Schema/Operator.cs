/*
 * Defines the tenant operator record: identity and contact fields, branding, a subscription plan
 * reference, settings, labels for the mobile app's bottom-navigation tabs, and links to the
 * content collections the operator owns. Name, Code and IsActive have private setters, so Name and
 * Code change only through Update and IsActive only through Activate and Deactivate. Update
 * patches from non-null arguments. Most fields are stored exactly as given, while tab labels are
 * trimmed and whitespace-only input clears them. New operators start active.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Represents an operator that uses the Pelrilia platform
/// </summary>
[Table("Operator", Schema = "Pelrilia")]
public class Operator : TenantEntity, IAggregateRoot
{
    /// <summary>
    /// Private, so outside code must supply a name and a code through the public constructor.
    /// </summary>
    private Operator() { }

    /// <summary>
    /// Only Name and Code are required. Branding, settings and tab labels start unset, and IsActive
    /// is set to true here as well as by its initializer.
    /// </summary>
    public Operator(string name, string code, string? country = null, string? timezone = null, string? email = null)
    {
        Name = name;
        Code = code;
        Country = country;
        Timezone = timezone;
        Email = email;
        IsActive = true;
    }

    // ── Basic Information ─────────────────────────────────────
    [Column("name")]
    [Required]
    [StringLength(200)]
    public string Name { get; private set; } = null!;

    [Column("code")]
    [Required]
    [StringLength(20)]
    public string Code { get; private set; } = null!;

    /// <summary>
    /// The EmailAddress attribute is checked only by validation that reads data annotations. Update
    /// assigns a new address without checking its format.
    /// </summary>
    [Column("email")]
    [StringLength(256)]
    [EmailAddress]
    public string? Email { get; set; }

    [Column("country")]
    [StringLength(100)]
    public string? Country { get; set; }

    [Column("timezone")]
    [StringLength(100)]
    public string? Timezone { get; set; }

    // ── Branding ─────────────────────────────────────────────
    [Column("logo_url")]
    [StringLength(500)]
    public string? LogoUrl { get; set; }

    [Column("mobile_background_url")]
    [StringLength(500)]
    public string? MobileBackgroundUrl { get; set; }

    [Column("tablet_background_url")]
    [StringLength(500)]
    public string? TabletBackgroundUrl { get; set; }

    /// <summary>
    /// Color values are stored as given, up to 20 characters; their format is not checked here.
    /// </summary>
    [Column("primary_color")]
    [StringLength(20)]
    public string? PrimaryColor { get; set; }

    [Column("secondary_color")]
    [StringLength(20)]
    public string? SecondaryColor { get; set; }

    [Column("accent_color")]
    [StringLength(20)]
    public string? AccentColor { get; set; }

    [Column("tagline")]
    [StringLength(500)]
    public string? Tagline { get; set; }

    // ── Subscription ──────────────────────────────────────────
    [Column("subscription_plan_id")]
    public Guid? SubscriptionPlanId { get; set; }

    // ── Status ────────────────────────────────────────────────
    [Column("is_active")]
    public bool IsActive { get; private set; } = true;

    // ── Settings ──────────────────────────────────────────────
    [Column("default_role_id")]
    [StringLength(450)]
    public string? DefaultRoleId { get; set; }

    /// <summary>
    /// Defaults to true on new instances. Update changes it only when its argument has a value.
    /// </summary>
    [Column("document_download_enabled")]
    public bool DocumentDownloadEnabled { get; set; } = true;

    // ── Mobile navigation & bottom-nav tab labels ─────────────
    [Column("tab_label_publications")]
    [StringLength(100)]
    public string? MobileTabLabelPublications { get; set; }

    [Column("tab_label_emergency")]
    [StringLength(100)]
    public string? MobileTabLabelEmergency { get; set; }

    [Column("tab_label_contacts")]
    [StringLength(100)]
    public string? MobileTabLabelContacts { get; set; }

    [Column("tab_label_links")]
    [StringLength(100)]
    public string? MobileTabLabelLinks { get; set; }

    [Column("tab_label_trainings")]
    [StringLength(100)]
    public string? MobileTabLabelTrainings { get; set; }

    [Column("tab_label_forms")]
    [StringLength(100)]
    public string? MobileTabLabelForms { get; set; }

    [Column("tab_label_bulletins")]
    [StringLength(100)]
    public string? MobileTabLabelBulletins { get; set; }

    [Column("tab_label_extra")]
    [StringLength(100)]
    public string? MobileTabLabelExtra { get; set; }

    // ── Navigation ────────────────────────────────────────────
    public virtual ICollection<OperatorFeature> Features { get; set; } = new List<OperatorFeature>();
    public virtual ICollection<OperatorContact> Contacts { get; set; } = new List<OperatorContact>();
    public virtual ICollection<OperatorLink> Links { get; set; } = new List<OperatorLink>();
    public virtual ICollection<OperatorNews> News { get; set; } = new List<OperatorNews>();
    public virtual ICollection<OperatorEmergencyPlan> EmergencyPlans { get; set; } = new List<OperatorEmergencyPlan>();
    public virtual ICollection<TrainingBulletin> TrainingBulletins { get; set; } = new List<TrainingBulletin>();
    public virtual ICollection<Notification> Notifications { get; set; } = new List<Notification>();
    public virtual ICollection<Occurrence> Occurrences { get; set; } = new List<Occurrence>();
    public virtual ICollection<Bulletin> Bulletins { get; set; } = new List<Bulletin>();
    
    /// <summary>
    /// A single optional email setting, unlike the collections above.
    /// </summary>
    public virtual OperatorEmailSetting? EmailSetting { get; set; }

    // ── Domain Methods ─────────────────────────────────────────
    public Operator Update(
        string? name = null,
        string? code = null,
        string? country = null,
        string? timezone = null,
        string? email = null,
        string? logoUrl = null,
        string? mobileBackgroundUrl = null,
        string? tabletBackgroundUrl = null,
        string? primaryColor = null,
        string? secondaryColor = null,
        string? accentColor = null,
        string? tagline = null,
        Guid? subscriptionPlanId = null,
        bool? documentDownloadEnabled = null,
        string? mobileTabLabelPublications = null,
        string? mobileTabLabelEmergency = null,
        string? mobileTabLabelContacts = null,
        string? mobileTabLabelLinks = null,
        string? mobileTabLabelTrainings = null,
        string? mobileTabLabelForms = null,
        string? mobileTabLabelBulletins = null,
        string? mobileTabLabelExtra = null)
    {
        // Patches each general field only when its argument is non-null and differs from the
        // current value, so null keeps the current value and cannot clear it. An empty string is
        // stored as is. Guid? and bool? arguments apply only when they have a value, so
        // SubscriptionPlanId cannot be reset to null here.
        if (name != null && Name != name) Name = name;
        if (code != null && Code != code) Code = code;
        if (country != null && Country != country) Country = country;
        if (timezone != null && Timezone != timezone) Timezone = timezone;
        if (email != null && Email != email) Email = email;
        if (logoUrl != null && LogoUrl != logoUrl) LogoUrl = logoUrl;
        if (mobileBackgroundUrl != null && MobileBackgroundUrl != mobileBackgroundUrl) MobileBackgroundUrl = mobileBackgroundUrl;
        if (tabletBackgroundUrl != null && TabletBackgroundUrl != tabletBackgroundUrl) TabletBackgroundUrl = tabletBackgroundUrl;
        if (primaryColor != null && PrimaryColor != primaryColor) PrimaryColor = primaryColor;
        if (secondaryColor != null && SecondaryColor != secondaryColor) SecondaryColor = secondaryColor;
        if (accentColor != null && AccentColor != accentColor) AccentColor = accentColor;
        if (tagline != null && Tagline != tagline) Tagline = tagline;
        if (subscriptionPlanId.HasValue && SubscriptionPlanId != subscriptionPlanId) SubscriptionPlanId = subscriptionPlanId;
        if (documentDownloadEnabled.HasValue && DocumentDownloadEnabled != documentDownloadEnabled.Value) DocumentDownloadEnabled = documentDownloadEnabled.Value;

        // Tab labels follow a different rule. Null keeps the label, whitespace-only input clears
        // it to null, and any other text is trimmed, so "  Forms " is stored as "Forms". Labels
        // are written even when unchanged.
        PatchMobileTabLabel(mobileTabLabelPublications, v => MobileTabLabelPublications = v);
        PatchMobileTabLabel(mobileTabLabelEmergency, v => MobileTabLabelEmergency = v);
        PatchMobileTabLabel(mobileTabLabelContacts, v => MobileTabLabelContacts = v);
        PatchMobileTabLabel(mobileTabLabelLinks, v => MobileTabLabelLinks = v);
        PatchMobileTabLabel(mobileTabLabelTrainings, v => MobileTabLabelTrainings = v);
        PatchMobileTabLabel(mobileTabLabelForms, v => MobileTabLabelForms = v);
        PatchMobileTabLabel(mobileTabLabelBulletins, v => MobileTabLabelBulletins = v);
        // Applies the same normalization as PatchMobileTabLabel, written inline: empty or
        // whitespace input clears the extra tab label, and anything else is trimmed.
        if (mobileTabLabelExtra != null)
            MobileTabLabelExtra = string.IsNullOrWhiteSpace(mobileTabLabelExtra)
                ? null
                : mobileTabLabelExtra.Trim();
        return this;
    }

    /// <summary>
    /// Takes the target property as a setter delegate so one routine can normalize every label. The
    /// delegate is called at most once, and only for non-null input.
    /// </summary>
    private static void PatchMobileTabLabel(string? incoming, Action<string?> assign)
    {
        if (incoming == null) return;
        var normalized = string.IsNullOrWhiteSpace(incoming) ? null : incoming.Trim();
        assign(normalized);
    }

    /// <summary>
    /// Activate and Deactivate set IsActive whatever its current value, so repeated calls leave the
    /// same result.
    /// </summary>
    public Operator Activate()
    {
        IsActive = true;
        return this;
    }

    public Operator Deactivate()
    {
        IsActive = false;
        return this;
    }
}
