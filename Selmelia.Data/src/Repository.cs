/*
 * Wraps one entity type's DbSet so callers can add, delete, find, query, mark modified and reload
 * entities, all through the DbContext given to the constructor. The methods only stage changes in
 * that context's change tracker; nothing is written until SaveChanges runs on the context, as
 * UnitOfWork does. Find results are tracked, while Query returns no-tracking queries, and both
 * chain eager-loading paths with Include. Dispose releases only the DbSet reference and leaves the
 * context to its owner.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Selmelia.Data
{
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
    {
        /// <summary>
        /// Can be shared by every repository built over the same context, so changes staged here
        /// are saved together with theirs.
        /// </summary>
        protected DbContext context;
        protected DbSet<TEntity> dbSet;
        private bool disposedValue;

        public Repository(DbContext context)
        {
            this.context = context;
            this.dbSet = context.Set<TEntity>();
        }

        public bool IsDisposed
        {
            get { return this.disposedValue; }
        }

        /// <summary>
        /// Add marks the entity Added and returns the same instance; the row is inserted on the
        /// next SaveChanges.
        /// </summary>
        public virtual TEntity Create(TEntity value)
        {
            return this.dbSet.Add(value);
        }

        /// <summary>
        /// DbSet.Create makes a new instance without adding it to the set; pass it to Create(value)
        /// to insert it.
        /// </summary>
        public virtual TEntity Create()
        {
            return this.dbSet.Create();
        }

        public virtual void Delete(TEntity value)
        {
            // Remove needs a tracked entity, so a detached one is attached as Unchanged first;
            // this lets a key-only instance be deleted.
            if (this.context.Entry<TEntity>(value).State == EntityState.Detached)
            {
                this.dbSet.Attach(value);
            }
            this.dbSet.Remove(value);
        }

        public void Delete(IEnumerable<TEntity> entities)
        {
            // Materializing a query once means the attach loop and RemoveRange see the same
            // objects, rather than running the query twice.
            if (entities is IQueryable)
            {
                entities = entities.ToList();
            }

            foreach (TEntity entity in entities)
            {
                if (this.context.Entry<TEntity>(entity).State == EntityState.Detached)
                {
                    this.dbSet.Attach(entity);
                }
            }

            this.dbSet.RemoveRange(entities);
        }

        /// <summary>
        /// DbSet.Find returns an already tracked entity with these key values before querying the
        /// database.
        /// </summary>
        public TEntity Find(params object[] keyValues)
        {
            return this.dbSet.Find(keyValues);
        }

        public virtual TEntity Find(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, object>>[] include)
        {
            // A null filter matches the whole set, and with no ordering the database decides which
            // row comes first.
            IQueryable<TEntity> query = filter == null ? (IQueryable<TEntity>)this.dbSet : this.dbSet.Where(filter);

            return this.Include(query, include).FirstOrDefault();
        }

        public virtual Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, object>>[] include)
        {
            IQueryable<TEntity> query = filter == null ? (IQueryable<TEntity>)this.dbSet : this.dbSet.Where(filter);

            return this.Include(query, include).FirstOrDefaultAsync();
        }

        private IQueryable<TEntity> Include(IQueryable<TEntity> query, Expression<Func<TEntity, object>>[] include)
        {
            if (include != null)
            {
                // Each path is folded into the query, so [x => x.A, x => x.B] gives
                // query.Include(A).Include(B); an empty array leaves the query as is.
                query = include.Aggregate(query, (a, b) => a.Include(b));
            }
            return query;
        }

        public virtual IQueryable<TEntity> Query(Expression<Func<TEntity, object>>[] include = null)
        {
            // No-tracking results are not in the change tracker, so edits to them are saved only
            // after passing them to Update.
            IQueryable<TEntity> query = this.dbSet.AsNoTracking();

            if (include != null)
            {
                query = include.Aggregate(query, (a, b) => a.Include(b));
            }
            return query;
        }

        /// <summary>
        /// Returns true when the entry ends up Modified because of this call; Added, Modified and
        /// Deleted entries are left alone and give false.
        /// </summary>
        public virtual bool Update(TEntity value)
        {
            var entry = context.Entry<TEntity>(value);
            if (entry.State == EntityState.Detached)
            {
                this.dbSet.Attach(value);
                // Setting Modified after Attach marks every property changed, so all columns are
                // written on save.
                entry.State = EntityState.Modified;
                return true;
            }
            else if (entry.State == EntityState.Unchanged)
            {
                entry.State = EntityState.Modified;
                return true;
            }

            return false;
        }

        public virtual void Reset(TEntity value)
        {
            // Reload overwrites the entity's values with the current database row, discarding
            // unsaved edits.
            context.Entry(value).Reload();
        }

        public virtual Task ResetAsync(TEntity value)
        {
            return context.Entry(value).ReloadAsync();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.dbSet = null;
                }

                this.disposedValue = true;
            }
        }

        ~Repository()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
