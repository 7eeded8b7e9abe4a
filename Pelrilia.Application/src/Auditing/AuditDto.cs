/*
 * Carries one stored audit record for a user: the table changed, its time, and the old values, new
 * values, affected columns and primary key, each as a string.
 */
namespace Pelrilia.Application.Auditing;
public class AuditDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? Type { get; set; }
    public string? TableName { get; set; }
    public DateTime DateTime { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
    public string? AffectedColumns { get; set; }
    public string? PrimaryKey { get; set; }
}
