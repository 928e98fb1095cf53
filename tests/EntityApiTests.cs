/*
 * Sends HTTP requests to the shop API and checks the answers against a seeded database. The
 * constructor saves three tags and three products: Apple with Fruit and the tags red and sweet,
 * Pear with Fruit and sweet, Bread with neither, plus the unlinked tag cheap. Each test traces its
 * expected counts and names from that data. They cover reading with filter, order, paging and
 * include, creating, updating, deleting, validation answers, unknown routes and concurrent first
 * requests.
 */
using Newtonsoft.Json.Linq;
using Shop;
using Shop.Models;
using Shop.Responses;
using Selmelia.WebApi.Filters;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Xunit;

public class EntityApiTests : ShopTest
{
    /// <summary>
    /// Kept as fields so the tests can read the keys the database assigned when the constructor
    /// saved.
    /// </summary>
    private readonly Tag sweet = new Tag { Name = "sweet" };
    private readonly Product apple = new Product { Name = "Apple", Price = 2 };

    /// <summary>
    /// The shared Category object gives Apple and Pear the same row, and sweet is linked to both
    /// products.
    /// </summary>
    public EntityApiTests()
    {
        using (var db = new ShopContext())
        {
            var fruit = new Category { Name = "Fruit" };
            apple.Category = fruit;
            apple.Tags = new List<Tag> { new Tag { Name = "red" }, sweet };
            db.Products.Add(apple);
            db.Products.Add(new Product { Name = "Pear", Price = 3, Category = fruit, Tags = new List<Tag> { sweet } });
            db.Products.Add(new Product { Name = "Bread", Price = 1 });
            db.Tags.Add(new Tag { Name = "cheap" });
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task Get_filters_orders_pages_and_includes()
    {
        // Not cheap leaves red and sweet; Name desc gives sweet, red; skip 1 and top 1 leave red,
        // whose only product is Apple.
        var tags = await Read<List<Tag>>(Client.GetAsync("Tag/Get?filter=x.Name != \"cheap\"&orderby=Name desc&skip=1&top=1&include=Products"));
        Assert.Equal("red", tags.Single().Name);
        Assert.Equal("Apple", tags.Single().Products.Single().Name);

        // Price > 1 leaves Apple (2) and Pear (3); descending gives Pear, Apple, so products[1] is
        // Apple, in Fruit.
        var products = await Read<List<ProductResponse>>(Client.GetAsync("Product/Get?filter=Price > 1&orderby=Price desc&top=2&include=Category"));
        Assert.Equal(new[] { "Pear", "Apple" }, products.Select(x => x.Name));
        Assert.Equal("Fruit", products[1].Category.Name);
        // Without include, Category is not part of the projection and stays null.
        Assert.Null((await Read<List<ProductResponse>>(Client.GetAsync("Product/Get?filter=Name == \"Apple\"")))[0].Category);
    }

    [Fact]
    public async Task Get_by_id_includes()
    {
        // sweet is linked to Apple and Pear.
        Assert.Equal(2, (await Read<Tag>(Client.GetAsync($"Tag/Get/{sweet.Id}?include=Products"))).Products.Count);
        Assert.Equal("Fruit", (await Read<ProductResponse>(Client.GetAsync($"Product/Get/{apple.Id}?include=Category"))).Category.Name);
    }

    [Fact]
    public async Task Find_and_Count_take_a_filter()
    {
        Assert.Equal(sweet.Id, (await Read<Tag>(Client.GetAsync("Tag/Find?filter=Name == \"sweet\""))).Id);
        Assert.Equal("Fruit", (await Read<ProductResponse>(Client.GetAsync("Product/Find?filter=Price == 2&include=Category"))).Category.Name);
        // red and sweet are the tags not named cheap; the products are Apple, Pear and Bread.
        Assert.Equal(2, await Read<int>(Client.GetAsync("Tag/Count?filter=Name != \"cheap\"")));
        Assert.Equal(3, await Read<int>(Client.GetAsync("Product/Count")));
    }

    [Fact]
    public async Task Post_answers_the_entity_with_its_new_key_and_Put_saves()
    {
        Tag tag = await Read<Tag>(Client.PostAsJsonAsync("Tag/Post", new Tag { Name = "new" }));
        Product product = await Read<Product>(Client.PostAsJsonAsync("Product/Post", new Product { Name = "Milk", Price = 1 }));
        // Three of each were seeded, so each new row gets key 4.
        Assert.Equal(new[] { 4, 4 }, new[] { tag.Id, product.Id });

        tag.Name = "newer";
        product.Price = 5;
        Assert.True(await Read<bool>(Client.PutAsJsonAsync("Tag/Put", tag)));
        Assert.True(await Read<bool>(Client.PutAsJsonAsync("Product/Put", product)));
        using (var db = new ShopContext())
        {
            Assert.Equal("newer", db.Tags.Find(tag.Id).Name);
            Assert.Equal(5, db.Products.Find(product.Id).Price);
        }
    }

    [Fact]
    public async Task Delete_answers_how_many_were_deleted()
    {
        // No tag matches, so nothing is deleted and the answer is 0.
        Assert.Equal(0, await Read<int>(Client.DeleteAsync("Tag/Delete?filter=Name == \"none\"")));
        Assert.Equal(1, await Read<int>(Client.DeleteAsync("Tag/Delete?filter=Name == \"cheap\"")));
        // Apple and Pear cost more than 1, which leaves only Bread.
        Assert.Equal(2, await Read<int>(Client.DeleteAsync("Product/Delete?filter=Price > 1")));
        Assert.Equal(new[] { "Bread" }, (await Read<List<ProductResponse>>(Client.GetAsync("Product/Get"))).Select(x => x.Name));
    }

    [Fact]
    public async Task A_body_that_breaks_a_rule_answers_400_with_the_member()
    {
        HttpResponseMessage post = await Client.PostAsJsonAsync("Product/Post", new Product { Price = 1 });
        // Only Id is set, so Name is missing and the required rule fails.
        HttpResponseMessage put = await Client.PutAsJsonAsync("Product/Put", new Product { Id = apple.Id });
        foreach (var response in new[] { post, put })
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Name", (await response.Content.ReadAsAsync<JObject>())["Members"][0]["Member"]);
        }
    }

    [Fact]
    public async Task A_validation_exception_of_the_service_answers_400()
    {
        // without the model filter the service's own validation throws: the exception handler answers
        Config.Filters.Clear();
        // With the model filter gone, the service's own validation throws, and the body holds the
        // ValidationResult itself.
        HttpResponseMessage handled = await Client.PostAsJsonAsync("Product/Post", new Product { Price = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, handled.StatusCode);
        Assert.Equal("Name", (await handled.Content.ReadAsAsync<JObject>())["Members"][0]["Member"]);

        var config = new HttpConfiguration();
        WebApiConfig.Register(config);
        config.Filters.Clear();
        // Here the body is the serialized exception, so the members sit under the ValidationResult
        // entry that GetObjectData adds.
        config.Filters.Add(new NotImplExceptionFilterAttribute());
        using (var client = new HttpClient(new HttpServer(config)))
        {
            HttpResponseMessage filtered = await client.PutAsJsonAsync("http://localhost/api/Product/Put", new Product { Id = apple.Id });
            Assert.Equal(HttpStatusCode.BadRequest, filtered.StatusCode);
            Assert.Equal("Name", (await filtered.Content.ReadAsAsync<JObject>())["ValidationResult"]["Members"][0]["Member"]);
        }
    }

    [Fact]
    public async Task Unknown_models_answer_404_while_other_controllers_are_found()
    {
        // No model is named Nothing, so the route finds no controller.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("Nothing/Get")).StatusCode);
        Assert.Equal("pong", await Read<string>(Client.GetAsync("Ping/Get")));
    }

    [Fact]
    public async Task Requests_at_the_same_time_all_find_their_controller()
    {
        // a new configuration each round, so the first requests meet empty caches together
        for (int round = 0; round < 20; round++)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var client = new HttpClient(new HttpServer(config)) { BaseAddress = Client.BaseAddress })
            {
                // Eight Count requests start together against the fresh configuration.
                var responses = await Task.WhenAll(Enumerable.Range(0, 8).Select(x => Task.Run(() => client.GetAsync("Tag/Count"))));
                Assert.All(responses, x => Assert.Equal(HttpStatusCode.OK, x.StatusCode));
            }
        }
    }
}

/// <summary>
/// A plain controller without a model, used to check that routing still finds it.
/// </summary>
public class PingController : ApiController
{
    [HttpGet]
    public string Get() => "pong";
}
