/*
 * Drives the Product__Tag and Tag__Product routes through the in-memory client. It checks that
 * each action filters, orders, pages, counts, finds, links and unlinks only within the entity
 * named by targetId. The constructor seeds three products and three tags into the fresh database
 * from the base class. The expected names, counts and ids are traced from that seed.
 */
using Shop;
using Shop.Models;
using Shop.Responses;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

public class RelationApiTests : ShopTest
{
    private readonly Tag red = new Tag { Name = "red" };
    private readonly Tag sweet = new Tag { Name = "sweet" };
    /// <summary>
    /// These are kept in fields so the tests can read the ids the database assigned on save.
    /// </summary>
    private readonly Product apple = new Product { Name = "Apple", Price = 2 };
    private readonly Product pear = new Product { Name = "Pear", Price = 3 };

    public RelationApiTests()
    {
        using (var db = new ShopContext())
        {
            apple.Category = new Category { Name = "Fruit" };
            apple.Tags = new List<Tag> { red, sweet, new Tag { Name = "green" } };
            pear.Tags = new List<Tag> { sweet };
            db.Products.AddRange(new[] { apple, pear, new Product { Name = "Bread", Price = 1, Tags = new List<Tag> { sweet } } });
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task Get_filters_orders_pages_and_includes_within_the_target()
    {
        // Apple's tags by Name are green, red and sweet; skipping one and taking two leaves red
        // and sweet.
        var tags = await Read<List<Tag>>(Client.GetAsync($"Product__Tag/Get?targetId={apple.Id}&orderby=Name&skip=1&top=2"));
        Assert.Equal(new[] { "red", "sweet" }, tags.Select(x => x.Name));
        tags = await Read<List<Tag>>(Client.GetAsync($"Product__Tag/Get?targetId={apple.Id}&filter=Name != \"red\"&orderby=Name&include=Products&distint=true"));
        // Green links only Apple and sweet links all three products, so the included Products are
        // not limited to the target.
        Assert.Equal(new[] { 1, 3 }, tags.Select(x => x.Products.Count));

        var products = await Read<List<ProductResponse>>(Client.GetAsync($"Tag__Product/Get?targetId={sweet.Id}&orderby=Price desc&skip=1&top=2&include=Category"));
        // Sweet's products by Price desc are Pear, Apple and Bread; skip 1, top 2 leaves Apple and
        // Bread.
        Assert.Equal(new[] { "Apple", "Bread" }, products.Select(x => x.Name));
        Assert.Equal("Fruit", products[0].Category.Name);
        products = await Read<List<ProductResponse>>(Client.GetAsync($"Tag__Product/Get?targetId={sweet.Id}&filter=Price > 1&distint=true"));
        Assert.Equal(2, products.Count);
    }

    [Fact]
    public async Task Count_and_Find_look_within_the_target()
    {
        // Apple's tags other than red are green and sweet.
        Assert.Equal(2, await Read<int>(Client.GetAsync($"Product__Tag/Count?targetId={apple.Id}&filter=Name != \"red\"")));
        Assert.Equal(3, await Read<int>(Client.GetAsync($"Tag__Product/Count?targetId={sweet.Id}&distint=true")));
        Assert.Equal(3, (await Read<Tag>(Client.GetAsync($"Product__Tag/Find?targetId={apple.Id}&filter=Name == \"sweet\"&include=Products"))).Products.Count);
        // Pear is not tagged red, so the lookup answers null.
        Assert.Null(await Read<Tag>(Client.GetAsync($"Product__Tag/Find?targetId={pear.Id}&filter=Name == \"red\"")));
        Assert.Equal(1, (await Read<ProductResponse>(Client.GetAsync($"Tag__Product/Find?targetId={sweet.Id}&filter=Name == \"Bread\""))).Price);
    }

    [Fact]
    public async Task Post_links_an_existing_entity_or_creates_a_new_one_and_answers_it()
    {
        Assert.Equal(red.Id, (await Read<Tag>(Client.PostAsJsonAsync($"Product__Tag/Post?targetId={pear.Id}", new Tag { Id = red.Id, Name = "red" }))).Id);
        // A tag without an Id is created, and three tags already exist, so it gets Id 4.
        Assert.Equal(4, (await Read<Tag>(Client.PostAsJsonAsync($"Product__Tag/Post?targetId={pear.Id}", new Tag { Name = "ripe" }))).Id);
        Assert.Equal(new[] { "red", "ripe", "sweet" }, (await Read<List<Tag>>(Client.GetAsync($"Product__Tag/Get?targetId={pear.Id}&orderby=Name"))).Select(x => x.Name));

        Assert.Equal("Pear", (await Read<ProductResponse>(Client.PostAsJsonAsync($"Tag__Product/Post?targetId={red.Id}", new Product { Id = pear.Id, Name = "Pear" }))).Name);
        Assert.Equal(4, (await Read<ProductResponse>(Client.PostAsJsonAsync($"Tag__Product/Post?targetId={red.Id}", new Product { Name = "Cake", Price = 4 }))).Id);
        Assert.Equal(3, await Read<int>(Client.GetAsync($"Tag__Product/Count?targetId={red.Id}")));
        // Red, sweet, green and ripe make four: linking red to Pear added no new tag.
        Assert.Equal(4, await Read<int>(Client.GetAsync("Tag/Count")));
    }

    [Fact]
    public async Task Delete_unlinks_the_matches_or_all_and_keeps_the_entities()
    {
        Assert.Equal(1, await Read<int>(Client.DeleteAsync($"Product__Tag/Delete?targetId={apple.Id}&filter=Name == \"red\"")));
        // Sweet was linked to Apple, Pear and Bread, so three links go.
        Assert.Equal(3, await Read<int>(Client.DeleteAsync($"Tag__Product/Delete?targetId={sweet.Id}")));
        Assert.Equal(new[] { "green" }, (await Read<List<Tag>>(Client.GetAsync($"Product__Tag/Get?targetId={apple.Id}"))).Select(x => x.Name));
        Assert.Equal(0, await Read<int>(Client.GetAsync($"Tag__Product/Count?targetId={sweet.Id}")));
        // Unlinking removed no product, so all three remain.
        Assert.Equal(3, await Read<int>(Client.GetAsync("Product/Count")));
    }
}
