// Imported by request handlers; the specifications themselves live beside their requests.
namespace Pelrilia.Application.Common.Specification;
