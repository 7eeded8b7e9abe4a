// Imported by GetAuditTablesRequest.cs; nothing holds this namespace.
namespace Pelrilia.Domain.Entities.Auditing
{
}
