/*
 * Declares how a cache key is built from a name and an ID, with the tenant ID included by default.
 */
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Caching;
public interface ICacheKeyService : IScopedService
{
    string GetCacheKey(string name, object id, bool includetenantid = true);
}
