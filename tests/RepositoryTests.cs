/*
 * Runs the repository and unit of work against a fresh database per test, with each test seeding
 * its own rows through a separate context. The repository stages creates, updates and deletes on
 * the context until SaveChanges. It finds by key or by filter with includes, reads without
 * tracking and resets edits. The unit of work hands out one repository per entity type and
 * resolves conflicting saves in favour of the client.
 */
using Selmelia.Data;
using Shop;
using Shop.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Xunit;

public class RepositoryTests : ShopTest
{
    /// <summary>
    /// The database assigns the Id on save, so it is read back after SaveChanges.
    /// </summary>
    private readonly int appleId;

    public RepositoryTests()
    {
        using (var db = new ShopContext())
        {
            var apple = new Product { Name = "Apple", Price = 2, Category = new Category { Name = "Fruit" }, Tags = new List<Tag> { new Tag { Name = "red" } } };
            db.Products.Add(apple);
            db.Products.Add(new Product { Name = "Bread", Price = 1 });
            db.SaveChanges();
            appleId = apple.Id;
        }
    }

    [Fact]
    public void Create_update_and_delete_are_staged_until_saved()
    {
        using (var db = new ShopContext())
        {
            var repository = new Repository<Product>(db);
            repository.Create(new Product { Name = "Pear", Price = 3 });
            Assert.True(repository.Update(new Product { Id = appleId, Name = "Green apple", Price = 2 }));
            repository.Delete(repository.Query().Where(x => x.Name == "Bread"));
            // Nothing is written yet: the old names remain and Pear is absent.
            Assert.Equal(new[] { "Apple", "Bread" }, repository.Query().OrderBy(x => x.Id).Select(x => x.Name));

            db.SaveChanges();
            // After the save, Bread is gone, Apple is renamed and Pear appears.
            Assert.Equal(new[] { "Green apple", "Pear" }, repository.Query().OrderBy(x => x.Id).Select(x => x.Name));

            Product pear = repository.Find(new object[] { repository.Query().Single(x => x.Name == "Pear").Id });
            repository.Delete(pear);
            // An entity already staged for deletion is not updated, so Update reports false.
            Assert.False(repository.Update(pear));
            db.SaveChanges();
            Assert.Equal(1, repository.Query().Count());
        }
    }

    [Fact]
    public async Task Find_takes_a_key_or_a_filter_with_includes()
    {
        using (var db = new ShopContext())
        {
            var repository = new Repository<Product>(db);
            Assert.Equal("Apple", repository.Find(appleId).Name);

            var includes = new Expression<Func<Product, object>>[] { x => x.Category, x => x.Tags };
            // Only Apple costs more than 1, and both navigations come back loaded.
            Product apple = await repository.FindAsync(x => x.Price > 1, includes);
            Assert.Equal("Fruit", apple.Category.Name);
            Assert.Equal("red", apple.Tags.Single().Name);
            // No product matches, and a null include list is accepted.
            Assert.Null(repository.Find(x => x.Price > 5, null));
        }
    }

    [Fact]
    public void Query_is_untracked_and_reset_drops_changes()
    {
        using (var db = new ShopContext())
        {
            var repository = new Repository<Product>(db);
            Assert.Equal("Fruit", repository.Query(new Expression<Func<Product, object>>[] { x => x.Category }).Single(x => x.Id == appleId).Category.Name);
            // Query left nothing in the change tracker, even with an include.
            Assert.Empty(db.ChangeTracker.Entries());

            Product apple = repository.Find(appleId);
            apple.Name = "Changed";
            // Find attached Apple, so Reset can put back its loaded Name.
            repository.Reset(apple);
            Assert.Equal("Apple", apple.Name);
        }
    }
}

public class UnitOfWorkTests : ShopTest
{
    [Fact]
    public void Gives_one_repository_per_type_preferring_the_service_provider()
    {
        var unitOfWork = new UnitOfWork(new ShopContext());
        // Repeated calls for one type answer the same cached repository.
        Assert.Same(unitOfWork.GetRepository<Product>(), unitOfWork.GetRepository<Product>());

        var tags = new Repository<Tag>(unitOfWork.DbContext);
        var services = new ServiceContainer();
        services.AddService(typeof(IRepository<Tag>), tags);
        unitOfWork.ServiceProvider = services;
        // A repository registered for the type in the service provider wins over one the unit of
        // work would make.
        Assert.Same(tags, unitOfWork.GetRepository<Tag>());

        unitOfWork.Dispose();
        // After Dispose, both calls throw.
        Assert.Throws<InvalidOperationException>(() => unitOfWork.GetRepository<Product>());
        Assert.Throws<InvalidOperationException>(() => unitOfWork.SaveChanges());
    }

    [Fact]
    public async Task Save_after_a_concurrency_conflict_keeps_the_clients_values()
    {
        using (var db = new ShopContext())
        {
            db.Products.Add(new Product { Name = "Apple", Price = 2 });
            db.SaveChanges();
        }

        using (var unitOfWork = new UnitOfWork(new ShopContext()))
        {
            Product apple = unitOfWork.GetRepository<Product>().Find(1);
            // Another client bumps the token first, so this save conflicts, yet it still writes
            // one row.
            Change(apple.Id, 1);
            apple.Price = 3;
            Assert.Equal(1, unitOfWork.SaveChanges());

            Change(apple.Id, 2);
            apple.Price = 4;
            Assert.Equal(1, await unitOfWork.SaveChangesAsync());
        }

        using (var db = new ShopContext())
        {
            Product apple = db.Products.Single();
            Assert.Equal(4, apple.Price);
            // The client's loaded Version of 0 was written back over the other client's 2, along
            // with Price 4.
            Assert.Equal(0, apple.Version);
        }

        // a row that another client deleted conflicts at every attempt: the last conflict is thrown
        using (var unitOfWork = new UnitOfWork(new ShopContext()))
        {
            Product apple = unitOfWork.GetRepository<Product>().Find(1);
            using (var db = new ShopContext())
            {
                db.Products.Remove(db.Products.Find(apple.Id));
                db.SaveChanges();
            }
            apple.Price = 5;
            // Price 5 makes the entity modified, and the sync and async saves each fail on the
            // missing row.
            Assert.Throws<DbUpdateConcurrencyException>(() => unitOfWork.SaveChanges());
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => unitOfWork.SaveChangesAsync());
        }
    }

    // Another client changes the row and its concurrency token.
    private static void Change(int id, int version)
    {
        using (var db = new ShopContext())
        {
            // Changing only Version is enough to make the unit of work's loaded token stale.
            db.Products.Find(id).Version = version;
            db.SaveChanges();
        }
    }
}
