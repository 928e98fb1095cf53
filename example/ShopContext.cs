using Shop.Models;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace Shop
{
    /// <summary>
    /// The shop's database: SQLite, over the connection string named Shop.
    /// </summary>
    [DbConfigurationType(typeof(ShopConfiguration))]
    public class ShopContext : DbContext
    {
        public ShopContext() : base(new SQLiteConnection(ConfigurationManager.ConnectionStrings["Shop"].ConnectionString), true)
        {
        }

        public DbSet<Category> Categories { get; set; }

        public DbSet<Product> Products { get; set; }

        public DbSet<Tag> Tags { get; set; }

        /// <summary>
        /// Creates the tables of schema.sql that are missing.
        /// </summary>
        public void CreateTables()
        {
            using (var reader = new StreamReader(typeof(ShopContext).Assembly.GetManifestResourceStream("Shop.schema.sql")))
            {
                Database.ExecuteSqlCommand(reader.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// Lets EF6 find SQLite's provider under Mono; SQLite creates no database, so no initializer runs.
    /// </summary>
    public class ShopConfiguration : DbConfiguration
    {
        public ShopConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactoryResolver(new FactoryResolver());
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetDatabaseInitializer<ShopContext>(null);
        }

        private class FactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }
}
