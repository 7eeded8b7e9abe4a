// Imported by handlers that take an IStringLocalizer; localization is registered by the infrastructure.
namespace Pelrilia.Application.Common.Localization;
