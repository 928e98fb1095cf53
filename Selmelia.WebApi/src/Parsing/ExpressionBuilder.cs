/*
 * Turns query-string text into LINQ expressions over an entity type and applies them to queries. A
 * builder parses every filter and include path against one shared parameter. The static Map
 * applies filter, order, skip and top, in that order, to an IQueryable. The two-type Map then
 * projects each entity onto a response type by copying properties that share a name. Key finds an
 * entity's key property, which Map orders by when paging without an explicit order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;

namespace Selmelia.Parsing
{
    /// <summary>
    /// Parses query-string filters and include paths into expressions over TEntity; the parameter
    /// carries the given name, so "x.Price > 2" and "Price > 2" mean the same.
    /// </summary>
    public class ExpressionBuilder<TEntity> : IExpressionBuilder<TEntity>
    {
        /// <summary>
        /// Shared by every lambda this builder makes; its name is what filter text can prefix, as
        /// in "x.Price".
        /// </summary>
        private ParameterExpression parameter;
        /// <summary>
        /// EntityService passes null here.
        /// </summary>
        private ParsingConfig config;

        public ExpressionBuilder(string parameterName, ParsingConfig config)
        {
            this.parameter = Expression.Parameter(typeof(TEntity), parameterName);
            this.config = config;
        }

        public Expression<Func<TEntity, bool>> Where(string filter)
        {
            // The result type bool makes the parser reject filters that are not predicates; "Price
            // > 2" becomes x => x.Price > 2.
            return (Expression<Func<TEntity, bool>>)DynamicExpressionParser.ParseLambda(config, new[] { parameter }, typeof(bool), filter);
        }

        public Expression<Func<TEntity, object>>[] Include(string include)
        {
            // include must not be null; "Category, Tags" gives two selectors, one per trimmed
            // path.
            return include.Split(',').Select(path =>
            {
                // A null result type lets the path keep its own type, such as Category or
                // ICollection<Tag>.
                var body = DynamicExpressionParser.ParseLambda(config, new[] { parameter }, null, path.Trim()).Body;
                // Convert boxes value types, so every path fits the single Func<TEntity, object>
                // signature.
                return Expression.Lambda<Func<TEntity, object>>(Expression.Convert(body, typeof(object)), parameter);
            }).ToArray();
        }
    }

    /// <summary>
    /// An expression builder whose Map projects TEntity onto TResponse.
    /// </summary>
    public class ExpressionBuilder<TEntity, TResponse> : ExpressionBuilder<TEntity>
    {
        /// <summary>
        /// The second type argument only selects the projecting Map overload; no state is added.
        /// </summary>
        public ExpressionBuilder(string parameterName, ParsingConfig config) : base(parameterName, config)
        {
        }
    }

    public static class ExpressionBuilder
    {
        public static IQueryable<T> Where<T>(this IQueryable<T> query, IExpressionBuilder<T> builder, string filter)
        {
            return Queryable.Where(query, builder.Where(filter));
        }

        /// <summary>
        /// Applies filter, order, skip and top in that order; -1 leaves skip or top out.
        /// </summary>
        public static IQueryable<T> Map<T>(this IQueryable<T> query, IExpressionBuilder<T> builder, string filter = null, string orderby = null, int skip = -1, int top = -1)
        {
            if (filter != null)
            {
                query = query.Where(builder, filter);
            }

            // With skip=1 and no order on Product, the order becomes "Id".
            if (orderby == null && skip != -1)
            {
                // EF skips only sorted input, so the key gives the order.
                orderby = Key(typeof(T)).Name;
            }

            if (orderby != null)
            {
                // Dynamic LINQ reads the text, so "Price desc" or "Name, Id" work.
                query = DynamicQueryableExtensions.OrderBy(query, orderby);
            }

            if (skip != -1)
            {
                query = Queryable.Skip(query, skip);
            }

            if (top != -1)
            {
                query = Queryable.Take(query, top);
            }

            return query;
        }

        /// <summary>
        /// Maps as above, then builds a TResponse from each entity: value and string properties always,
        /// other properties only when include names them.
        /// </summary>
        public static IQueryable<TResponse> Map<T, TResponse>(this IQueryable<T> query, ExpressionBuilder<T, TResponse> builder, string filter = null, string orderby = null, int skip = -1, int top = -1, string include = null)
        {
            // A null include leaves only value and string properties in the projection.
            string[] includes = include?.Split(',').Select(x => x.Trim()).ToArray() ?? new string[0];
            ParameterExpression parameter = Expression.Parameter(typeof(T), "x");

            // For ProductResponse, Id, Name and Price are always bound; Category is bound only
            // when include names it, in any letter case, and otherwise stays null.
            var bindings = from target in typeof(TResponse).GetProperties()
                           let source = typeof(T).GetProperty(target.Name)
                           where target.CanWrite && source != null && target.PropertyType.IsAssignableFrom(source.PropertyType)
                           where target.PropertyType.IsValueType || target.PropertyType == typeof(string) || includes.Contains(target.Name, StringComparer.OrdinalIgnoreCase)
                           let value = Expression.Property(parameter, source)
                           select Expression.Bind(target, source.PropertyType == target.PropertyType ? (Expression)value : Expression.Convert(value, target.PropertyType));

            // TResponse needs a public parameterless constructor for Expression.New.
            var projection = Expression.Lambda<Func<T, TResponse>>(Expression.MemberInit(Expression.New(typeof(TResponse)), bindings), parameter);

            // The cast selects the non-projecting Map; without it this overload would match again.
            // Skip and top count entities, because paging runs before the projection.
            return Queryable.Select(query.Map((IExpressionBuilder<T>)builder, filter, orderby, skip, top), projection);
        }

        internal static PropertyInfo Key(Type type)
        {
            // First throws InvalidOperationException when no property carries [Key].
            return type.GetProperties().First(x => x.GetCustomAttribute<KeyAttribute>() != null);
        }
    }
}
