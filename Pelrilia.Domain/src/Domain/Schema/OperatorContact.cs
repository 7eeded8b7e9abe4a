/*
 * Models one contact entry belonging to an operator, mapped by EF Core to the OperatorContact
 * table in the Pelrilia schema. Three static factories wrap the public constructor to produce the
 * three kinds of contact the code uses, told apart by the Type string "Operator", "Quick" or
 * "Emergency". Update applies a partial edit in which null arguments leave fields unchanged.
 * Activate and Deactivate toggle IsActive. Every mutator returns the same instance, so calls can
 * be chained before saving.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Stores contact information for an operator (Airline/Airport).
/// </summary>
[Table("OperatorContact", Schema = "Pelrilia")]
public class OperatorContact : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorContact() { }

    /// <summary>
    /// Sets IsActive to true and derives IsEmergency from the type argument, so passing "Emergency"
    /// marks the contact as an emergency one. IsEmergency is computed only here, and assigning Type
    /// later leaves it unchanged.
    /// </summary>
    public OperatorContact(
        Guid operatorId,
        string name,
        string type = "Operator",
        string? phone = null)
    {
        OperatorId = operatorId;
        Name = name;
        Type = type;
        Phone = phone;
        IsActive = true;
        IsEmergency = type == "Emergency";
    }

    #region Properties

    /// <summary>
    /// Set only in constructors, so a contact stays attached to the operator it was created for.
    /// </summary>
    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("name")]
    [Required]
    [StringLength(200)]
    public string Name { get; set; }
    
    [Column("contact_type")]
    [Required]
    [StringLength(50)]
    public string Type { get; set; } = "Operator";
    
    [Column("short_label")]
    [StringLength(50)]
    public string? ShortLabel { get; set; }
    
    [Column("phone")]
    [StringLength(50)]
    public string? Phone { get; set; }
    
    [Column("phone_secondary")]
    [StringLength(50)]
    public string? PhoneSecondary { get; set; }
    
    [Column("email")]
    [StringLength(256)]
    public string? Email { get; set; }
    
    [Column("category")]
    [StringLength(100)]
    public string? Category { get; set; }
    
    [Column("department")]
    [StringLength(100)]
    public string? Department { get; set; }
    
    [Column("title")]
    [StringLength(100)]
    public string? Title { get; set; }
    
    [Column("notes")]
    [StringLength(1000)]
    public string? Notes { get; set; }
    
    [Column("icon_url")]
    [StringLength(500)]
    public string? IconUrl { get; set; }
    
    [Column("grid_position")]
    public int? GridPosition { get; set; }
    
    [Column("is_emergency")]
    public bool IsEmergency { get; set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;
    
    [Column("sort_order")]
    public int SortOrder { get; set; }

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Builds a general contact of type "Operator". IsEmergency ends up false because the type is
    /// not "Emergency".
    /// </summary>
    public static OperatorContact CreateContact(
        Guid operatorId,
        string name,
        string? phone = null,
        string? email = null,
        string? title = null)
    {
        return new OperatorContact(operatorId, name, "Operator", phone)
        {
            Email = email,
            Title = title
        };
    }

    public static OperatorContact CreateQuickCall(
        Guid operatorId,
        string name,
        string phone,
        string? shortLabel = null,
        int? gridPosition = null)
    {
        // When no short label is given, the name is reused: for example, name "Tower" with
        // shortLabel null yields ShortLabel "Tower".
        return new OperatorContact(operatorId, name, "Quick", phone)
        {
            ShortLabel = shortLabel ?? name,
            GridPosition = gridPosition
        };
    }

    public static OperatorContact CreateEmergency(
        Guid operatorId,
        string name,
        string phone,
        int? priority = null)
    {
        // The constructor already sets IsEmergency from the "Emergency" type. The priority
        // argument is stored in GridPosition, since this class has no separate priority column.
        return new OperatorContact(operatorId, name, "Emergency", phone)
        {
            GridPosition = priority,
            IsEmergency = true
        };
    }

    /// <summary>
    /// Null arguments mean "leave unchanged". As a result, Name can be changed but never cleared,
    /// and GridPosition and SortOrder can be replaced but not reset to null through this method.
    /// </summary>
    public OperatorContact Update(
        string? name = null,
        string? shortLabel = null,
        string? phone = null,
        string? phoneSecondary = null,
        string? email = null,
        string? category = null,
        string? department = null,
        string? title = null,
        string? notes = null,
        string? iconUrl = null,
        int? gridPosition = null,
        int? sortOrder = null)
    {
        if (name != null && Name != name) Name = name;
        // For most optional text fields, a blank or whitespace string clears the field to null.
        // For example, phone "  " sets Phone to null, while phone null leaves it alone.
        if (shortLabel != null && ShortLabel != shortLabel) ShortLabel = string.IsNullOrWhiteSpace(shortLabel) ? null : shortLabel;
        if (phone != null && Phone != phone) Phone = string.IsNullOrWhiteSpace(phone) ? null : phone;
        if (phoneSecondary != null && PhoneSecondary != phoneSecondary) PhoneSecondary = string.IsNullOrWhiteSpace(phoneSecondary) ? null : phoneSecondary;
        if (email != null && Email != email) Email = string.IsNullOrWhiteSpace(email) ? null : email;
        if (category != null && Category != category) Category = string.IsNullOrWhiteSpace(category) ? null : category;
        if (department != null && Department != department) Department = string.IsNullOrWhiteSpace(department) ? null : department;
        if (title != null && Title != title) Title = string.IsNullOrWhiteSpace(title) ? null : title;
        if (notes != null && Notes != notes) Notes = string.IsNullOrWhiteSpace(notes) ? null : notes;
        // IconUrl is stored exactly as given, blank strings included, unlike the text fields
        // above.
        if (iconUrl != null && IconUrl != iconUrl) IconUrl = iconUrl;
        if (gridPosition.HasValue && GridPosition != gridPosition) GridPosition = gridPosition;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value) SortOrder = sortOrder.Value;
        return this;
    }

    public OperatorContact Activate()
    {
        IsActive = true;
        return this;
    }

    public OperatorContact Deactivate()
    {
        IsActive = false;
        return this;
    }

    #endregion
}
