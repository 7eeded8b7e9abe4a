/*
 * Represents a named publication category that an operator defines for one document integration,
 * stored in the PublicationCategory table with active and default flags. The operator and
 * integration are fixed by the constructor, while Update can rename the category and toggle both
 * flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Represents an custom Publication Category for an operator.
/// </summary>
[Table("PublicationCategory", Schema = "Pelrilia")]
public class PublicationCategory : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private PublicationCategory() { }

    public PublicationCategory(Guid operatorId, Guid integrationId, string name, bool isActive = true, bool isDefault = false)
    {
        OperatorId = operatorId;
        IntegrationId = integrationId;
        Name = name;
        IsActive = isActive;
        IsDefault = isDefault;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("integration_id")]
    public Guid IntegrationId { get; private set; }
    
    [Column("name")]
    [Required]
    [StringLength(200)]
    public string Name { get; private set; }
    
    [Column("is_default")]
    public bool IsDefault { get; set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    public virtual Operator Operator { get; set; }

    /// <summary>
    /// Navigation to the integration this category belongs to, matched by IntegrationId.
    /// </summary>
    public virtual DocumentIntegration Integration { get; set; }

    #endregion

    #region Methods

    public PublicationCategory Update(
        string? name = null,
        bool? isActive = null,
        bool? isDefault = null)
    {
        if (name != null && Name != name) Name = name;
        if (isActive.HasValue && IsActive != isActive.Value) IsActive = isActive.Value;
        // Sets the flag on this row alone. Nothing in this class clears IsDefault on the
        // operator's other categories, so several categories can be marked as default through this
        // method.
        if (isDefault.HasValue && IsDefault != isDefault.Value) IsDefault = isDefault.Value;
        return this;
    }

    #endregion
}
