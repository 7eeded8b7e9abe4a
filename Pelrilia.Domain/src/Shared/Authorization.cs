/*
 * Defines the names that authorization works with: role account types, e-mail lane values, claim
 * types, actions, resources and the permission catalogue. Each permission pairs an action with a
 * resource and is named Permissions.{resource}.{action}. One private array lists all 68
 * permissions. The All, Root, Admin, Operator and Basic sets are read-only views over it, built
 * once when the class is first used. WingsManRoles names the two default roles and matches them by
 * exact name.
 */
using System.Collections.ObjectModel;

namespace Pelrilia.Shared.Authorization;

/// <summary>
/// Stored as a string in the role's account_type column.
/// </summary>
public enum RoleAccountType
{
    /// <summary>
    /// The enum is stored as a string, so renaming a member changes the stored text, and rows
    /// holding the old name no longer map to it.
    /// </summary>
    Admin,
    WingsManAdmin,
    OperatorAdmin,
    OperatorUser,
    Operator,
    Provider
}

/// <summary>
/// These are literal bytes, not references to StoredUserEmailLane, so a change to a lane value must
/// be made in both classes.
/// </summary>
public static class AdminUserPrincipal
{
    /// <summary>E-mail lane of platform administrators (StoredUserEmailLane.Administrator).</summary>
    public const byte AccountTypeAdmin = 1;

    /// <summary>E-mail lane of operator (mobile) users (StoredUserEmailLane.Operator).</summary>
    public const byte AccountTypeOperator = 2;
}

/// <summary>
/// Claim type keys. The operator id travels as its own claim, and exp is the standard JWT expiry
/// claim.
/// </summary>
public static class PelriliaClaims
{
    public const string Tenant = "tenant";
    public const string Fullname = "fullName";
    public const string Permission = "permission";
    public const string OperatorId = "operatorId";
    public const string Expiration = "exp";
}

/// <summary>
/// Each value equals its member name through nameof, so View is the string "View". Renaming a
/// member therefore changes the permission names built from it.
/// </summary>
public static class PelriliaAction
{
    /// <summary>
    /// In the catalogue below, only the root Tenants entry uses UpgradeSubscription.
    /// </summary>
    public const string View = nameof(View);
    public const string Search = nameof(Search);
    public const string Create = nameof(Create);
    public const string Update = nameof(Update);
    public const string Delete = nameof(Delete);
    public const string UpgradeSubscription = nameof(UpgradeSubscription);
}

/// <summary>
/// Resource names, also equal to their member names. Paired with an action, they form a permission
/// name.
/// </summary>
public static class PelriliaResource
{
    public const string Tenants = nameof(Tenants);
    public const string Dashboard = nameof(Dashboard);
    public const string Hangfire = nameof(Hangfire);
    public const string Users = nameof(Users);
    public const string UserRoles = nameof(UserRoles);
    public const string Roles = nameof(Roles);
    public const string RoleClaims = nameof(RoleClaims);
    public const string SubscriptionPlans = nameof(SubscriptionPlans);
    public const string Operators = nameof(Operators);
    public const string Occurrences = nameof(Occurrences);
    public const string OccurrenceReportTypes = nameof(OccurrenceReportTypes);
    public const string Links = nameof(Links);
    public const string Contacts = nameof(Contacts);
    public const string EmergencyContent = nameof(EmergencyContent);
    public const string Bulletins = nameof(Bulletins);
    public const string PublicationCategories = nameof(PublicationCategories);
    public const string Forms = nameof(Forms);
    public const string DocumentIntegrations = nameof(DocumentIntegrations);
    public const string OperatorIntegrations = nameof(OperatorIntegrations);
    public const string SyncedDocuments = nameof(SyncedDocuments);
    public const string UserDocumentStatuses = nameof(UserDocumentStatuses);
    public const string Notifications = nameof(Notifications);
}

/// <summary>
/// IsBasic puts a permission in the Basic set. IsRoot marks the tenant-level permissions that Admin
/// and Operator leave out. No entry below sets both flags.
/// </summary>
public record WingsManPermission(string Description, string Action, string Resource, bool IsBasic = false, bool IsRoot = false)
{
    public string Name => NameFor(Action, Resource);
    /// <summary>
    /// For example, NameFor("View", "Contacts") gives "Permissions.Contacts.View", which is the
    /// Name of the View Contacts entry.
    /// </summary>
    public static string NameFor(string action, string resource) => $"Permissions.{resource}.{action}";
}

public static class WingsManPermissions
{
    /// <summary>
    /// The single source list, with 68 entries: four root Tenants permissions and 13 basic ones.
    /// Every set below is derived from this array, so an entry added here appears in All and, by
    /// its flags and resource, in the other sets.
    /// </summary>
    private static readonly WingsManPermission[] _all =
    {
        new("View Dashboard", PelriliaAction.View, PelriliaResource.Dashboard),
        new("View Hangfire", PelriliaAction.View, PelriliaResource.Hangfire),
        new("Update Hangfire", PelriliaAction.Update, PelriliaResource.Hangfire),
        new("Delete Hangfire", PelriliaAction.Delete, PelriliaResource.Hangfire),
        new("View Users", PelriliaAction.View, PelriliaResource.Users),
        new("Create Users", PelriliaAction.Create, PelriliaResource.Users),
        new("Update Users", PelriliaAction.Update, PelriliaResource.Users),
        new("View UserRoles", PelriliaAction.View, PelriliaResource.UserRoles),
        new("Update UserRoles", PelriliaAction.Update, PelriliaResource.UserRoles),
        new("View Roles", PelriliaAction.View, PelriliaResource.Roles),
        new("Create Roles", PelriliaAction.Create, PelriliaResource.Roles),
        new("Update Roles", PelriliaAction.Update, PelriliaResource.Roles),
        new("Delete Roles", PelriliaAction.Delete, PelriliaResource.Roles),
        new("View RoleClaims", PelriliaAction.View, PelriliaResource.RoleClaims),
        new("Update RoleClaims", PelriliaAction.Update, PelriliaResource.RoleClaims),
        new("View SubscriptionPlans", PelriliaAction.View, PelriliaResource.SubscriptionPlans),
        new("Create SubscriptionPlans", PelriliaAction.Create, PelriliaResource.SubscriptionPlans),
        new("Update SubscriptionPlans", PelriliaAction.Update, PelriliaResource.SubscriptionPlans),
        new("Delete SubscriptionPlans", PelriliaAction.Delete, PelriliaResource.SubscriptionPlans),
        new("View Operators", PelriliaAction.View, PelriliaResource.Operators, IsBasic: true),
        new("Create Operators", PelriliaAction.Create, PelriliaResource.Operators),
        new("Update Operators", PelriliaAction.Update, PelriliaResource.Operators),
        new("Delete Operators", PelriliaAction.Delete, PelriliaResource.Operators),
        new("View Occurrences", PelriliaAction.View, PelriliaResource.Occurrences, IsBasic: true),
        new("Create Occurrences", PelriliaAction.Create, PelriliaResource.Occurrences, IsBasic: true),
        new("Update Occurrences", PelriliaAction.Update, PelriliaResource.Occurrences),
        new("Delete Occurrences", PelriliaAction.Delete, PelriliaResource.Occurrences),
        new("View OccurrenceReportTypes", PelriliaAction.View, PelriliaResource.OccurrenceReportTypes, IsBasic: true),
        new("Create OccurrenceReportTypes", PelriliaAction.Create, PelriliaResource.OccurrenceReportTypes),
        new("Update OccurrenceReportTypes", PelriliaAction.Update, PelriliaResource.OccurrenceReportTypes),
        new("Delete OccurrenceReportTypes", PelriliaAction.Delete, PelriliaResource.OccurrenceReportTypes),
        new("View Links", PelriliaAction.View, PelriliaResource.Links, IsBasic: true),
        new("Create Links", PelriliaAction.Create, PelriliaResource.Links),
        new("Update Links", PelriliaAction.Update, PelriliaResource.Links),
        new("Delete Links", PelriliaAction.Delete, PelriliaResource.Links),
        new("View Contacts", PelriliaAction.View, PelriliaResource.Contacts, IsBasic: true),
        new("Create Contacts", PelriliaAction.Create, PelriliaResource.Contacts),
        new("Update Contacts", PelriliaAction.Update, PelriliaResource.Contacts),
        new("Delete Contacts", PelriliaAction.Delete, PelriliaResource.Contacts),
        new("View EmergencyContent", PelriliaAction.View, PelriliaResource.EmergencyContent, IsBasic: true),
        new("Create EmergencyContent", PelriliaAction.Create, PelriliaResource.EmergencyContent),
        new("Update EmergencyContent", PelriliaAction.Update, PelriliaResource.EmergencyContent),
        new("Delete EmergencyContent", PelriliaAction.Delete, PelriliaResource.EmergencyContent),
        new("View Bulletins", PelriliaAction.View, PelriliaResource.Bulletins, IsBasic: true),
        new("Create Bulletins", PelriliaAction.Create, PelriliaResource.Bulletins),
        new("Update Bulletins", PelriliaAction.Update, PelriliaResource.Bulletins),
        new("Delete Bulletins", PelriliaAction.Delete, PelriliaResource.Bulletins),
        new("View PublicationCategories", PelriliaAction.View, PelriliaResource.PublicationCategories, IsBasic: true),
        new("Create PublicationCategories", PelriliaAction.Create, PelriliaResource.PublicationCategories),
        new("Update PublicationCategories", PelriliaAction.Update, PelriliaResource.PublicationCategories),
        new("Delete PublicationCategories", PelriliaAction.Delete, PelriliaResource.PublicationCategories),
        new("View Forms", PelriliaAction.View, PelriliaResource.Forms, IsBasic: true),
        new("Update Forms", PelriliaAction.Update, PelriliaResource.Forms),
        new("View DocumentIntegrations", PelriliaAction.View, PelriliaResource.DocumentIntegrations),
        new("Update DocumentIntegrations", PelriliaAction.Update, PelriliaResource.DocumentIntegrations),
        new("Delete DocumentIntegrations", PelriliaAction.Delete, PelriliaResource.DocumentIntegrations),
        new("View OperatorIntegrations", PelriliaAction.View, PelriliaResource.OperatorIntegrations),
        new("Create OperatorIntegrations", PelriliaAction.Create, PelriliaResource.OperatorIntegrations),
        new("Update OperatorIntegrations", PelriliaAction.Update, PelriliaResource.OperatorIntegrations),
        new("View SyncedDocuments", PelriliaAction.View, PelriliaResource.SyncedDocuments, IsBasic: true),
        new("Update SyncedDocuments", PelriliaAction.Update, PelriliaResource.SyncedDocuments),
        new("View UserDocumentStatuses", PelriliaAction.View, PelriliaResource.UserDocumentStatuses, IsBasic: true),
        new("Update UserDocumentStatuses", PelriliaAction.Update, PelriliaResource.UserDocumentStatuses, IsBasic: true),
        new("Create Notifications", PelriliaAction.Create, PelriliaResource.Notifications),
        new("View Tenants", PelriliaAction.View, PelriliaResource.Tenants, IsRoot: true),
        new("Create Tenants", PelriliaAction.Create, PelriliaResource.Tenants, IsRoot: true),
        new("Update Tenants", PelriliaAction.Update, PelriliaResource.Tenants, IsRoot: true),
        new("Upgrade Tenant Subscription", PelriliaAction.UpgradeSubscription, PelriliaResource.Tenants, IsRoot: true),
    };

    /// <summary>
    /// These initializers depend on _all being declared above them, because static initializers run
    /// in textual order and would read null otherwise. All wraps the array itself. The other sets
    /// copy their filter results into new arrays once.
    /// </summary>
    public static IReadOnlyList<WingsManPermission> All { get; } = new ReadOnlyCollection<WingsManPermission>(_all);
    /// <summary>
    /// Root holds only the four Tenants permissions.
    /// </summary>
    public static IReadOnlyList<WingsManPermission> Root { get; } = new ReadOnlyCollection<WingsManPermission>(_all.Where(p => p.IsRoot).ToArray());
    /// <summary>
    /// Admin is every non-root permission, 64 entries. The Operator set below starts from the same
    /// 64 and drops Dashboard (1), Hangfire (3), the create, update and delete SubscriptionPlans
    /// permissions (3), and Create and Delete Operators (2), leaving 55.
    /// </summary>
    public static IReadOnlyList<WingsManPermission> Admin { get; } = new ReadOnlyCollection<WingsManPermission>(_all.Where(p => !p.IsRoot).ToArray());
    /// <summary>
    /// The operator administrators' role: everything an admin has, short of the platform's own
    /// dashboard, jobs, subscription plans and the creating or deleting of operators.
    /// </summary>
    public static IReadOnlyList<WingsManPermission> Operator { get; } = new ReadOnlyCollection<WingsManPermission>(_all
        .Where(p => !p.IsRoot
            && p.Resource is not (PelriliaResource.Dashboard or PelriliaResource.Hangfire)
            && !(p.Resource is PelriliaResource.SubscriptionPlans && p.Action != PelriliaAction.View)
            && !(p.Resource is PelriliaResource.Operators && p.Action is PelriliaAction.Create or PelriliaAction.Delete))
        .ToArray());

    /// <summary>
    /// Basic keeps the 13 entries flagged IsBasic. They are mostly View permissions, plus Create
    /// Occurrences and Update UserDocumentStatuses.
    /// </summary>
    public static IReadOnlyList<WingsManPermission> Basic { get; } = new ReadOnlyCollection<WingsManPermission>(_all.Where(p => p.IsBasic).ToArray());
}

/// <summary>
/// The names of the two default roles, equal to their member names through nameof.
/// </summary>
public static class WingsManRoles
{
    public const string Admin = nameof(Admin);
    public const string Operator = nameof(Operator);

    /// <summary>
    /// Fixed order: Admin first, then Operator.
    /// </summary>
    public static IReadOnlyList<string> DefaultRoles { get; } = new ReadOnlyCollection<string>(new[] { Admin, Operator });

    /// <summary>
    /// Exact, case-sensitive comparison: IsDefault("Admin") is true and IsDefault("admin") is
    /// false.
    /// </summary>
    public static bool IsDefault(string roleName) => DefaultRoles.Any(r => r == roleName);
}
