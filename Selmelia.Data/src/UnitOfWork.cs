/*
 * Groups repositories over one DbContext, saves their staged changes with retries on concurrency
 * conflicts, and runs stored procedures through the same context. GetRepository builds each entity
 * type's repository once, taking it from ServiceProvider when that returns one and otherwise
 * creating a Repository over this context. SaveChanges and SaveChangesAsync refresh the
 * conflicting entry's original values from the database and try again. The Invoke overloads build
 * "exec name @a, @b" text with SqlParameters taken from a dictionary or from an object's public
 * properties. Dispose disposes the context and empties the cache, after which GetRepository and
 * the save methods throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Selmelia.Data
{
    public class UnitOfWork : IUnitOfWork
    {
        private DbContext dbContext;
        private bool disposedValue;
        /// <summary>
        /// Optional; set it before a type's first GetRepository call, because a cached repository
        /// is never replaced.
        /// </summary>
        private IServiceProvider serviceProvider;
        /// <summary>
        /// Values are IRepository&lt;T&gt; instances stored as object and cast back in
        /// GetRepository.
        /// </summary>
        private Dictionary<string, object> repositories = new Dictionary<string, object>();

        public UnitOfWork(DbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public IServiceProvider ServiceProvider
        {
            get { return this.serviceProvider; }
            set { this.serviceProvider = value; }
        }

        public DbContext DbContext
        {
            get { return this.dbContext; }
        }

        public IRepository<TEntity> GetRepository<TEntity>() where TEntity : class
        {
            if (this.disposedValue)
            {
                throw new InvalidOperationException("Operation not valid for a disposed object");
            }

            object repository;
            // Repositories are cached by the entity's full type name, so each type gets one
            // instance per unit of work.
            if (!this.repositories.TryGetValue(typeof(TEntity).FullName, out repository))
            {
                repository = this.CreateRepository<TEntity>();
                this.repositories.Add(typeof(TEntity).FullName, repository);
            }

            return (IRepository<TEntity>)repository;
        }

        protected virtual IRepository<TEntity> CreateRepository<TEntity>() where TEntity : class
        {
            // A provider-built repository is not handed this unit's dbContext here, so its changes
            // go through this SaveChanges only if it was built over the same context.
            var repo = serviceProvider?.GetService(typeof(IRepository<TEntity>));

            // Falls back to a Repository over this context when there is no provider or it returns
            // null; a service that is not an IRepository<TEntity> makes the cast throw
            // InvalidCastException.
            return (IRepository<TEntity>)repo ?? new Repository<TEntity>(dbContext);
        }

        public virtual int SaveChanges()
        {
            if (this.disposedValue)
            {
                throw new InvalidOperationException("Operation not valid for a disposed object");
            }
            // Up to 5 save attempts in total; each conflict spends one, and the last one is thrown.
            var retries = 5;

            while (retries > 0)
            {
                try
                {
                    return this.dbContext.SaveChanges();
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // Single requires the exception to report exactly one entry; with any other
                    // count it throws InvalidOperationException, which leaves the retry loop.
                    var entry = ex.Entries.Single();
                    // Copying the current row into the original values makes the next save's
                    // concurrency check match that row, so the client's current values are written
                    // over it.
                    var values = entry.GetDatabaseValues();
                    // GetDatabaseValues gives null when the row no longer exists; the originals
                    // then stay as they were, the conflict repeats and all attempts are spent.
                    if (values != null)
                    {
                        entry.OriginalValues.SetValues(values);
                    }

                    // With 5 attempts, four conflicts take the count to 1, and a fifth conflict
                    // takes it to 0 and is rethrown.
                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                }
            }

            // Not reached: the conflict of the last attempt is thrown to the caller.
            return 0;
        }

        public virtual async Task<int> SaveChangesAsync()
        {
            if (this.disposedValue)
            {
                throw new InvalidOperationException("Operation not valid for a disposed object");
            }
            var retries = 5;

            while (retries > 0)
            {
                try
                {
                    return await this.dbContext.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    var entry = ex.Entries.Single();
                    // GetDatabaseValues runs synchronously here even though the save itself is
                    // awaited.
                    var values = entry.GetDatabaseValues();
                    if (values != null)
                    {
                        entry.OriginalValues.SetValues(values);
                    }

                    retries--;
                    if (retries == 0)
                    {
                        throw;
                    }
                }
            }

            return 0;
        }

        public IEnumerable<TEntity> Invoke<TEntity>(string procedure, IDictionary<string, object> parameters)
        {
            if (parameters != null && parameters.Count > 0)
            {
                // Each key becomes a parameter named "@" + key, and null becomes DBNull.Value so
                // SQL NULL is sent; for example {"Id": 7, "Name": null} gives "exec proc @Id,
                // @Name" with @Name NULL.
                SqlParameter[] pars = parameters.Select(x => new SqlParameter(string.Format("@{0}", x.Key), x.Value ?? DBNull.Value)).ToArray();

                StringBuilder builder = new StringBuilder(string.Format("exec {0} ", procedure));

                for (int i = 0; i < pars.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(pars[i].ParameterName);
                }

                // SqlQuery is deferred and runs only when the result is enumerated, which has to
                // happen before this unit disposes the context.
                return dbContext.Database.SqlQuery<TEntity>(builder.ToString(), pars).AsEnumerable();
            }

            // With a null or empty dictionary the procedure string is sent unchanged, without an
            // "exec" prefix.
            return dbContext.Database.SqlQuery<TEntity>(procedure).AsEnumerable();
        }

        public IEnumerable<TEntity> Invoke<TEntity>(string procedure, object parameters)
        {
            if (parameters != null)
            {
                // Each public instance property becomes a parameter, so new { Id = 7 } gives "exec
                // proc @Id"; an object with no such properties gives "exec proc " with no
                // parameters.
                PropertyInfo[] properties = parameters.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                StringBuilder builder = new StringBuilder("exec " + procedure + " ");

                SqlParameter[] pars = new SqlParameter[properties.Length];

                for (int i = 0; i < pars.Length; i++)
                {
                    var prop = properties[i];
                    SqlParameter par = new SqlParameter(string.Format("@{0}", prop.Name), prop.GetValue(parameters) ?? DBNull.Value);
                    pars[i] = par;

                    if (i > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(par.ParameterName);
                }

                return dbContext.Database.SqlQuery<TEntity>(builder.ToString(), pars).AsEnumerable();
            }

            return dbContext.Database.SqlQuery<TEntity>(procedure).AsEnumerable();
        }

        /// <summary>
        /// Returns the affected-row count that ExecuteSqlCommand reports for the command.
        /// </summary>
        public int Invoke(string procedure, IDictionary<string, object> parameters)
        {
            if (parameters != null && parameters.Count > 0)
            {
                SqlParameter[] pars = parameters.Select(x => new SqlParameter(string.Format("@{0}", x.Key), x.Value ?? DBNull.Value)).ToArray();

                StringBuilder builder = new StringBuilder(string.Format("exec {0} ", procedure));

                for (int i = 0; i < pars.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(pars[i].ParameterName);
                }

                return dbContext.Database.ExecuteSqlCommand(builder.ToString(), pars);
            }

            // Unlike the query overloads, the no-parameter path still prefixes "exec".
            return dbContext.Database.ExecuteSqlCommand(string.Format("exec {0} ", procedure));
        }

        public int Invoke(string procedure, object parameters)
        {
            if (parameters != null)
            {
                PropertyInfo[] properties = parameters.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                StringBuilder builder = new StringBuilder("exec " + procedure + " ");

                SqlParameter[] pars = new SqlParameter[properties.Length];

                for (int i = 0; i < pars.Length; i++)
                {
                    var prop = properties[i];
                    SqlParameter par = new SqlParameter(string.Format("@{0}", prop.Name), prop.GetValue(parameters) ?? DBNull.Value);
                    pars[i] = par;

                    if (i > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(par.ParameterName);
                }

                return dbContext.Database.ExecuteSqlCommand(builder.ToString(), pars);
            }

            return dbContext.Database.ExecuteSqlCommand(string.Format("exec {0} ", procedure));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // The context passed to the constructor is disposed here, which also ends any
                    // Invoke result not yet enumerated.
                    this.dbContext.Dispose();
                    this.repositories.Clear();
                }

                this.disposedValue = true;
            }
        }

        ~UnitOfWork()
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
