// Stand-in for Finbuckle.MultiTenant (Abstractions and EntityFrameworkCore), which NuGet does not
// serve here. It holds only the members the back end calls, and does their work: entities marked
// IsMultiTenant() get a TenantId column and a query filter on the context's current tenant, and
// EnforceMultiTenant() sets or checks that column on save, as the context's modes say.
using System.Linq.Expressions;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;

namespace Finbuckle.MultiTenant.Abstractions
{
    public interface ITenantInfo
    {
        string? Id { get; }
    }

    public class MultiTenantException : Exception
    {
        public MultiTenantException(string message)
            : base(message)
        {
        }
    }
}

namespace Finbuckle.MultiTenant.EntityFrameworkCore
{
    public enum TenantMismatchMode
    {
        Throw,
        Ignore,
        Overwrite
    }

    public enum TenantNotSetMode
    {
        Throw,
        Overwrite
    }

    public interface IMultiTenantDbContext
    {
        ITenantInfo? TenantInfo { get; }

        TenantMismatchMode TenantMismatchMode { get; }

        TenantNotSetMode TenantNotSetMode { get; }
    }

    public static class MultiTenantDbContextExtensions
    {
        /// <summary>
        /// Fills or checks the TenantId of every added, changed or deleted multi-tenant entity.
        /// </summary>
        public static void EnforceMultiTenant<TContext>(this TContext context)
            where TContext : DbContext, IMultiTenantDbContext
        {
            var tenantId = context.TenantInfo?.Id;
            var entries = context.ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                    && Extensions.MultiTenantModelExtensions.IsMultiTenant(e.Metadata))
                .ToList();
            if (entries.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(tenantId))
            {
                throw new MultiTenantException("A multi-tenant entity cannot be saved without a current tenant.");
            }

            foreach (var entry in entries)
            {
                EnforceTenant(context, entry, tenantId);
            }
        }

        private static void EnforceTenant(IMultiTenantDbContext context, EntityEntry entry, string tenantId)
        {
            var property = entry.Property(Extensions.MultiTenantModelExtensions.TenantIdProperty);
            var current = property.CurrentValue as string;
            if (string.IsNullOrEmpty(current))
            {
                if (context.TenantNotSetMode == TenantNotSetMode.Throw)
                {
                    throw new MultiTenantException($"{entry.Metadata.DisplayName()} has no TenantId.");
                }

                property.CurrentValue = tenantId;
                return;
            }

            if (current == tenantId)
            {
                return;
            }

            switch (context.TenantMismatchMode)
            {
                case TenantMismatchMode.Throw:
                    throw new MultiTenantException($"{entry.Metadata.DisplayName()} belongs to tenant '{current}', not to the current tenant.");
                case TenantMismatchMode.Overwrite:
                    property.CurrentValue = tenantId;
                    break;
            }
        }
    }
}

namespace Finbuckle.MultiTenant.EntityFrameworkCore.Extensions
{
    public static class MultiTenantModelExtensions
    {
        public const string TenantIdProperty = "TenantId";
        private const string MultiTenantAnnotation = "Finbuckle:MultiTenant";

        public static bool IsMultiTenant(IReadOnlyEntityType entityType) =>
            entityType.FindAnnotation(MultiTenantAnnotation)?.Value is true;

        /// <summary>
        /// Nothing to do up front: each entity marked IsMultiTenant() carries its own filter.
        /// </summary>
        public static ModelBuilder ConfigureMultiTenant(this ModelBuilder modelBuilder) => modelBuilder;

        /// <summary>
        /// Adds the TenantId column and a query filter that keeps the rows of the context's current
        /// tenant. The filter reads the tenant from the context that runs the query.
        /// </summary>
        public static MultiTenantEntityTypeBuilder IsMultiTenant<T>(this EntityTypeBuilder<T> builder)
            where T : class
        {
            builder.HasAnnotation(MultiTenantAnnotation, true);
            builder.Property<string>(TenantIdProperty).HasMaxLength(64).IsRequired();

            var entity = Expression.Parameter(typeof(T), "e");
            var tenantColumn = Expression.Call(
                typeof(EF), nameof(EF.Property), [typeof(string)], entity, Expression.Constant(TenantIdProperty));

            // A constant typed as the context interface stands for "the current context": EF Core
            // replaces it with the context that runs the query, so each query sees its own tenant.
            var context = Expression.Constant(null, typeof(IMultiTenantDbContext));
            var tenantInfo = Expression.Property(context, nameof(IMultiTenantDbContext.TenantInfo));
            var tenantId = Expression.Property(tenantInfo, nameof(ITenantInfo.Id));
            Expression filter = Expression.Equal(tenantColumn, tenantId);

            var existing = builder.Metadata.GetQueryFilter();
            if (existing is not null)
            {
                filter = Expression.AndAlso(
                    ReplacingExpressionVisitor.Replace(existing.Parameters[0], entity, existing.Body), filter);
            }

            builder.HasQueryFilter(Expression.Lambda<Func<T, bool>>(filter, entity));
            return new MultiTenantEntityTypeBuilder(builder);
        }
    }

    public class MultiTenantEntityTypeBuilder
    {
        private readonly EntityTypeBuilder _builder;

        public MultiTenantEntityTypeBuilder(EntityTypeBuilder builder) => _builder = builder;

        /// <summary>
        /// Makes each unique index unique per tenant by adding the TenantId column to it.
        /// </summary>
        public MultiTenantEntityTypeBuilder AdjustUniqueIndexes()
        {
            foreach (var index in _builder.Metadata.GetIndexes().Where(i => i.IsUnique).ToList())
            {
                var properties = index.Properties.Select(p => p.Name).ToList();
                if (properties.Contains(MultiTenantModelExtensions.TenantIdProperty))
                {
                    continue;
                }

                var name = index.GetDatabaseName();
                _builder.Metadata.RemoveIndex(index);
                properties.Add(MultiTenantModelExtensions.TenantIdProperty);
                var adjusted = _builder.HasIndex(properties.ToArray()).IsUnique();
                if (name is not null)
                {
                    adjusted.HasDatabaseName(name);
                }
            }

            return this;
        }
    }
}
