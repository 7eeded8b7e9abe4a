/*
 * Grants, per tenant, one role access to one synced document by pairing a role id string with a
 * document id, with the document available as an EF Core navigation. Both values are set only at
 * construction; the class has no methods to change them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema;

[Table("RoleDocumentAccess", Schema = "Pelrilia")]
public class RoleDocumentAccess : TenantEntity, IAggregateRoot
{
    [Column("role_id")]
    [Required]
    [StringLength(450)]
    public string RoleId { get; private set; }

    [Column("document_id")]
    public Guid DocumentId { get; private set; }

    // Navigation properties
    public virtual SyncedDocument Document { get; private set; }

    // Private constructor for EF Core
    private RoleDocumentAccess() { }

    // Public constructor for creating new access records
    public RoleDocumentAccess(
        string roleId,
        Guid documentId)
    {
        RoleId = roleId;
        DocumentId = documentId;
    }
}
