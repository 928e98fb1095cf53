using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading.Tasks;

namespace Selmelia.Data
{
    /// <summary>
    /// Hands out one repository per entity type over a shared context and saves their changes.
    /// </summary>
    public interface IUnitOfWork : IDisposable
    {
        IServiceProvider ServiceProvider { get; set; }

        DbContext DbContext { get; }

        IRepository<TEntity> GetRepository<TEntity>() where TEntity : class;

        int SaveChanges();

        Task<int> SaveChangesAsync();

        IEnumerable<TEntity> Invoke<TEntity>(string procedure, IDictionary<string, object> parameters);

        IEnumerable<TEntity> Invoke<TEntity>(string procedure, object parameters);

        int Invoke(string procedure, IDictionary<string, object> parameters);

        int Invoke(string procedure, object parameters);
    }
}
