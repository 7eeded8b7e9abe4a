/*
 * Adds one query filter to every matching entity type by rewriting the generic lambda's parameter
 * into each type's own parameter.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Pelrilia.Infrastructure.Common.Extensions;

public static class ModelBuilderExtensions
{
    /// <summary>
    /// Adds the filter to every entity type of the model that implements TInterface, after any
    /// filter the type already has.
    /// </summary>
    public static ModelBuilder AppendGlobalQueryFilter<TInterface>(this ModelBuilder modelBuilder, Expression<Func<TInterface, bool>> filter)
    {
        // Only root types get filters, since EF Core keeps query filters on the root of a
        // hierarchy and derived types inherit them.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes()
            .Where(t => t.BaseType is null && typeof(TInterface).IsAssignableFrom(t.ClrType)))
        {
            var parameter = Expression.Parameter(entityType.ClrType);
            var body = ReplacingExpressionVisitor.Replace(filter.Parameters[0], parameter, filter.Body);
            if (entityType.GetQueryFilter() is { } existing)
            {
                // The existing filter is rebound to the same parameter and comes first in the AND.
                body = Expression.AndAlso(ReplacingExpressionVisitor.Replace(existing.Parameters[0], parameter, existing.Body), body);
            }

            entityType.SetQueryFilter(Expression.Lambda(body, parameter));
        }

        return modelBuilder;
    }
}
