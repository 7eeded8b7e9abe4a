using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Configuración de integración de notificaciones push para empresas de remolque.
/// Permite configurar comunicación con app conductor via FCM (Firebase Cloud Messaging) o Google Cloud.
/// </summary>
[Table("PushNotificationIntegration", Schema = "Pelrilia")]
public class PushNotificationIntegration : TenantEntity, IAggregateRoot
{
    /// <summary>
    /// Used by EF Core when loading rows; it needs no arguments and applies no defaults.
    /// </summary>
    private PushNotificationIntegration() { } // EF Constructor

    /// <summary>
    /// New integrations always start disabled, so a caller must call Enable once the credentials
    /// are set.
    /// </summary>
    public PushNotificationIntegration(Guid operatorId, string provider)
    {
        OperatorId = operatorId;
        Provider = provider; // "FCM" o "GoogleCloud"
        IsEnabled = false;
    }

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    /// <summary>
    /// Proveedor de notificaciones push. Valores permitidos: "FCM", "GoogleCloud"
    /// </summary>
    [Required]
    [StringLength(20)]
    [Column("provider")]
    public string Provider { get; private set; } = null!;

    /// <summary>
    /// Estado de habilitación del sistema de notificaciones push
    /// </summary>
    [Column("is_enabled")]
    public bool IsEnabled { get; private set; }

    /// <summary>The send path reads IsActive: the same state as IsEnabled.</summary>
    public bool IsActive => IsEnabled;

    // Configuración FCM (compartida entre FCM y Google Cloud)
    /// <summary>
    /// Clave de servidor FCM (Legacy) o API Key de Google Cloud
    /// </summary>
    [StringLength(500)]
    [Column("fcm_server_key")]
    public string? FcmServerKey { get; private set; }

    [StringLength(100)]
    [Column("fcm_sender_id")]
    public string? FcmSenderId { get; private set; }

    [StringLength(200)]
    [Column("fcm_project_id")]
    public string? FcmProjectId { get; private set; }

    /// <summary>
    /// Contenido JSON completo de la cuenta de servicio (para V1 API o Google Cloud)
    /// </summary>
    [Column("fcm_service_account_json")]
    public string? FcmServiceAccountJson { get; private set; }

    // Estado de la conexión y pruebas
    /// <summary>
    /// Última fecha en que se probó la integración
    /// </summary>
    [Column("last_test_at")]
    public DateTime? LastTestAt { get; private set; }

    /// <summary>
    /// Resultado de la última prueba de integración
    /// </summary>
    [StringLength(1000)]
    [Column("last_test_result")]
    public string? LastTestResult { get; private set; }

    /// <summary>
    /// Último error registrado en la integración
    /// </summary>
    [StringLength(2000)]
    [Column("last_error")]
    public string? LastError { get; private set; }

    /// <summary>
    /// Fecha del último error registrado
    /// </summary>
    [Column("last_error_at")]
    public DateTime? LastErrorAt { get; private set; }

    // Navigation
    public virtual Operator? Operator { get; private set; }

    /// <summary>
    /// A null argument leaves that field unchanged, so this method cannot clear a stored
    /// credential. Pass a value only for the fields that change.
    /// </summary>
    public PushNotificationIntegration UpdateFcmConfig(
        string? serverKey,
        string? senderId,
        string? projectId,
        string? serviceAccountJson)
    {
        if (serverKey is not null) FcmServerKey = serverKey;
        if (senderId is not null) FcmSenderId = senderId;
        if (projectId is not null) FcmProjectId = projectId;
        if (serviceAccountJson is not null) FcmServiceAccountJson = serviceAccountJson;
        return this;
    }

    public PushNotificationIntegration Enable()
    {
        IsEnabled = true;
        return this;
    }

    public PushNotificationIntegration Disable()
    {
        IsEnabled = false;
        return this;
    }

    /// <summary>
    /// The test time comes from the caller rather than the clock, so callers decide which clock
    /// applies. This does not touch LastError; use ClearError for that.
    /// </summary>
    public PushNotificationIntegration RecordTest(DateTime testAt, string result)
    {
        LastTestAt = testAt;
        LastTestResult = result;
        return this;
    }

    /// <summary>
    /// This overwrites any earlier error, so only the most recent one is kept. IsEnabled stays as
    /// it is.
    /// </summary>
    public PushNotificationIntegration RecordError(string error, DateTime errorAt)
    {
        LastError = error;
        LastErrorAt = errorAt;
        return this;
    }

    /// <summary>
    /// Clears both error fields together, so LastError and LastErrorAt are either both set or both
    /// null.
    /// </summary>
    public PushNotificationIntegration ClearError()
    {
        LastError = null;
        LastErrorAt = null;
        return this;
    }
}
