// Operator read models; OperatorDto and OperatorDropdownDto are filled from Operator by Mapster.
namespace Pelrilia.Application.Dto;

public class OperatorDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? Timezone { get; set; }
    public string? LogoUrl { get; set; }
    public string? MobileBackgroundUrl { get; set; }
    public string? TabletBackgroundUrl { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? AccentColor { get; set; }
    public string? Tagline { get; set; }
    public Guid? SubscriptionPlanId { get; set; }
    public bool IsActive { get; set; }
    public string? DefaultRoleId { get; set; }
    public bool DocumentDownloadEnabled { get; set; }
    public string? MobileTabLabelPublications { get; set; }
    public string? MobileTabLabelEmergency { get; set; }
    public string? MobileTabLabelContacts { get; set; }
    public string? MobileTabLabelLinks { get; set; }
    public string? MobileTabLabelTrainings { get; set; }
    public string? MobileTabLabelForms { get; set; }
    public string? MobileTabLabelBulletins { get; set; }
    public string? MobileTabLabelExtra { get; set; }
    public DateTime CreatedOn { get; set; }
}

public class OperatorDropdownDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}

/// <summary>
/// Per-operator totals for the operator dashboard; documents are counted per role when a role is
/// given.
/// </summary>
public class OperatorDashboardCountsDto
{
    public int TotalContacts { get; set; }
    public int TotalLinks { get; set; }
    public int TotalDocuments { get; set; }
    public int TotalTrainingJotform { get; set; }
    public int TotalForms { get; set; }
    public int TotalBulletins { get; set; }
}

/// <summary>
/// The operator's custom bottom-tab labels for the mobile app (Operator.MobileTabLabel*); null
/// keeps the app's default label.
/// </summary>
public class MobileAppTabLabelsDto
{
    public string? Publications { get; set; }
    public string? Emergency { get; set; }
    public string? Contacts { get; set; }
    public string? Links { get; set; }
    public string? Trainings { get; set; }
    public string? Forms { get; set; }
    public string? Bulletins { get; set; }
    public string? Extra { get; set; }
}
