/*
 * Byte-sized enum of audit trail kinds, with None as the zero default.
 */
namespace Pelrilia.Infrastructure.Auditing;

public enum TrailType : byte
{
    None,
    Create,
    Update,
    Delete,
}
