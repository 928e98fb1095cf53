/*
 * Turns query-string text into a predicate and into include selectors.
 */
using System;
using System.Linq.Expressions;

namespace Selmelia.Parsing
{
    public interface IExpressionBuilder<TEntity>
    {
        Expression<Func<TEntity, bool>> Where(string filter);

        Expression<Func<TEntity, object>>[] Include(string include);
    }
}
