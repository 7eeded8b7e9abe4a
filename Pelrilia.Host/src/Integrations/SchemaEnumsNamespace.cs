// Imported by DMSController; the namespace holds no type.
namespace Pelrilia.Core.Domain.Schema.Enums;
