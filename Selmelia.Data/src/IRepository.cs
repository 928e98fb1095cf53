using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Selmelia.Data
{
    /// <summary>
    /// Stages changes to one entity set; saving is left to the unit of work that handed it out.
    /// </summary>
    public interface IRepository<TEntity> : IDisposable where TEntity : class
    {
        bool IsDisposed { get; }

        TEntity Create(TEntity value);

        TEntity Create();

        void Delete(TEntity value);

        void Delete(IEnumerable<TEntity> entities);

        TEntity Find(params object[] keyValues);

        TEntity Find(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, object>>[] include);

        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, object>>[] include);

        IQueryable<TEntity> Query(Expression<Func<TEntity, object>>[] include = null);

        bool Update(TEntity value);

        void Reset(TEntity value);

        Task ResetAsync(TEntity value);
    }
}
