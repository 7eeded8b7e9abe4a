/*
 * Holds the SMTP sending configuration for one operator as an EF Core entity in the Pelrilia
 * schema's OperatorEmailSetting table. The constructor fills in defaults, and Update applies
 * partial edits in which null means unchanged. A separate verification flag and its timestamp are
 * set by MarkVerified and reset by ClearVerification. Every mutator returns the same instance for
 * chaining.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Stores email/SMTP settings for an operator.
/// </summary>
[Table("OperatorEmailSetting", Schema = "Pelrilia")]
public class OperatorEmailSetting : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorEmailSetting() { }

    public OperatorEmailSetting(
        Guid operatorId,
        string? smtpHost = null,
        int? smtpPort = null)
    {
        OperatorId = operatorId;
        SmtpHost = smtpHost;
        // A null port falls back to 587. UseSsl and IsActive start true.
        SmtpPort = smtpPort ?? 587;
        UseSsl = true;
        IsActive = true;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("smtp_host")]
    [StringLength(200)]
    public string? SmtpHost { get; set; }
    
    [Column("smtp_port")]
    public int? SmtpPort { get; set; }
    
    [Column("smtp_username")]
    [StringLength(200)]
    public string? SmtpUsername { get; set; }
    
    /// <summary>
    /// Holds whatever string the caller passes; no encryption or decryption happens in this class.
    /// </summary>
    [Column("smtp_password_encrypted")]
    public string? SmtpPasswordEncrypted { get; set; }
    
    [Column("use_ssl")]
    public bool UseSsl { get; set; } = true;
    
    [Column("use_tls")]
    public bool UseTls { get; set; }
    
    [Column("from_email")]
    [StringLength(256)]
    public string? FromEmail { get; set; }
    
    [Column("from_name")]
    [StringLength(200)]
    public string? FromName { get; set; }
    
    [Column("reply_to_email")]
    [StringLength(256)]
    public string? ReplyToEmail { get; set; }
    
    [Column("is_verified")]
    public bool IsVerified { get; set; }
    
    /// <summary>
    /// Null until MarkVerified runs, and set back to null by ClearVerification.
    /// </summary>
    [Column("verified_at")]
    public DateTime? VerifiedAt { get; set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Strings are stored as given, so an empty string overwrites a value while null leaves it
    /// alone. The verification fields are not touched here, so a setting verified earlier stays
    /// marked verified after its host or credentials change, until ClearVerification is called.
    /// </summary>
    public OperatorEmailSetting Update(
        string? smtpHost = null,
        int? smtpPort = null,
        string? smtpUsername = null,
        string? smtpPasswordEncrypted = null,
        bool? useSsl = null,
        bool? useTls = null,
        string? fromEmail = null,
        string? fromName = null,
        string? replyToEmail = null)
    {
        if (smtpHost != null && SmtpHost != smtpHost) SmtpHost = smtpHost;
        if (smtpPort.HasValue && SmtpPort != smtpPort) SmtpPort = smtpPort;
        if (smtpUsername != null && SmtpUsername != smtpUsername) SmtpUsername = smtpUsername;
        if (smtpPasswordEncrypted != null && SmtpPasswordEncrypted != smtpPasswordEncrypted) SmtpPasswordEncrypted = smtpPasswordEncrypted;
        if (useSsl.HasValue && UseSsl != useSsl.Value) UseSsl = useSsl.Value;
        if (useTls.HasValue && UseTls != useTls.Value) UseTls = useTls.Value;
        if (fromEmail != null && FromEmail != fromEmail) FromEmail = fromEmail;
        if (fromName != null && FromName != fromName) FromName = fromName;
        if (replyToEmail != null && ReplyToEmail != replyToEmail) ReplyToEmail = replyToEmail;
        return this;
    }

    public OperatorEmailSetting MarkVerified()
    {
        IsVerified = true;
        // Records the verification moment in UTC; calling it again moves the timestamp forward.
        VerifiedAt = DateTime.UtcNow;
        return this;
    }

    public OperatorEmailSetting ClearVerification()
    {
        IsVerified = false;
        VerifiedAt = null;
        return this;
    }

    public OperatorEmailSetting Activate()
    {
        IsActive = true;
        return this;
    }

    public OperatorEmailSetting Deactivate()
    {
        IsActive = false;
        return this;
    }

    #endregion
}
