// Imported by CreateOccurrenceRequestHandler.
namespace Pelrilia.Application.Common.Extensions;
