/*
 * Gives read access to entities through the repositories of a unit of work. The one-type service
 * returns its repository's query for the entity set. The two-type service starts from the
 * TRelation row whose key equals the target id and flattens that row's TEntity collection, then
 * filters, optionally removes duplicates and adds includes. Writes for both live in the
 * EntityService extension methods.
 */
using Selmelia.Data;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Selmelia.WebApi
{
    /// <summary>
    /// The entities of one set, untracked, through the unit of work's repository.
    /// </summary>
    public class EntityService<TEntity> : IEntityService<TEntity> where TEntity : class
    {
        public EntityService(IUnitOfWork unitOfWork)
        {
            this.UnitOfWork = unitOfWork;
        }

        public IUnitOfWork UnitOfWork { get; }

        public virtual IQueryable<TEntity> Query(Expression<Func<TEntity, object>>[] include = null)
        {
            // A new repository is not built on each call; the unit of work hands one out per
            // entity type.
            return UnitOfWork.GetRepository<TEntity>().Query(include);
        }
    }

    /// <summary>
    /// The entities linked to one TRelation row, whose key is the target id, through its collection of TEntity.
    /// </summary>
    public class EntityService<TRelation, TEntity> : IEntityService<TRelation, TEntity> where TRelation : class where TEntity : class
    {
        public EntityService(IUnitOfWork unitOfWork)
        {
            this.UnitOfWork = unitOfWork;
        }

        public IUnitOfWork UnitOfWork { get; }

        public virtual IQueryable<TEntity> Query(int targetId, Expression<Func<TEntity, bool>> filter, TargetOperation operation, Expression<Func<TEntity, object>>[] include = null)
        {
            ParameterExpression relation = Expression.Parameter(typeof(TRelation), "x");
            var collection = Expression.Lambda<Func<TRelation, IEnumerable<TEntity>>>(Expression.Property(relation, EntityService.Collection<TRelation, TEntity>()), relation);

            // For a Tag with key 2, the query becomes the products linked to that tag;
            // EntityService.Target builds the key filter and Collection picks the linking
            // property.
            IQueryable<TEntity> query = UnitOfWork.GetRepository<TRelation>().Query().Where(EntityService.Target<TRelation>(targetId)).SelectMany(collection);
            if (filter != null)
            {
                query = query.Where(filter);
            }
            if (operation == TargetOperation.Distinct)
            {
                // Distinct removes duplicate entities from the flattened result.
                query = query.Distinct();
            }
            if (include != null)
            {
                // Each include is applied in turn with EF6's Include extension.
                query = include.Aggregate(query, (a, b) => a.Include(b));
            }
            return query;
        }
    }
}
