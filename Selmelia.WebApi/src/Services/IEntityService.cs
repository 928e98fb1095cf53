/*
 * Describes an entity set, or the entities linked to one row, read through a unit of work. The
 * same unit of work is what the EntityService extension methods stage changes in and save.
 */
using Selmelia.Data;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Selmelia.WebApi
{
    public interface IEntityService<TEntity> where TEntity : class
    {
        IUnitOfWork UnitOfWork { get; }

        IQueryable<TEntity> Query(Expression<Func<TEntity, object>>[] include = null);
    }

    public interface IEntityService<TRelation, TEntity> where TRelation : class where TEntity : class
    {
        IUnitOfWork UnitOfWork { get; }

        /// <summary>
        /// targetId is compared with TRelation's [Key] property; a null filter keeps every linked
        /// entity.
        /// </summary>
        IQueryable<TEntity> Query(int targetId, Expression<Func<TEntity, bool>> filter, TargetOperation operation, Expression<Func<TEntity, object>>[] include = null);
    }
}
