/*
 * Turns text expressions into filters, orderings, paging, include paths and projections over a
 * three-product in-memory list, using one shared builder whose parameter is named "x". The
 * expected results are traced from the seeded products, so their order and ids matter.
 */
using Selmelia.Parsing;
using Shop.Models;
using Shop.Responses;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core.Exceptions;
using Xunit;

public class ParsingTests
{
    private static readonly Category fruit = new Category { Id = 1, Name = "Fruit" };
    /// <summary>
    /// Bread comes first with Id 3, so source order differs from key order.
    /// </summary>
    private readonly IQueryable<Product> products = new[]
    {
        new Product { Id = 3, Name = "Bread", Price = 1 },
        new Product { Id = 1, Name = "Apple", Price = 2, Category = fruit, Tags = new List<Tag>() },
        new Product { Id = 2, Name = "Pear", Price = 3, Category = fruit },
    }.AsQueryable();
    private readonly ExpressionBuilder<Product> builder = new ExpressionBuilder<Product>("x", null);

    [Fact]
    public void Filter_names_the_parameter_or_not()
    {
        Assert.Equal(new[] { "Apple", "Pear" }, products.Where(builder, "x.Price > 1").Select(x => x.Name));
        Assert.Equal(new[] { "Bread" }, products.Map(builder, "Category == null and Name.StartsWith(\"B\")").Select(x => x.Name));
        // An incomplete comparison fails at parse time.
        Assert.Throws<ParseException>(() => builder.Where("Price >"));
    }

    [Fact]
    public void Map_orders_then_skips_and_takes()
    {
        // Pear and Apple pass the filter and share the category Fruit, so Price desc sorts Pear
        // (3) before Apple (2); skip 1, top 1 leaves Apple.
        Assert.Equal(new[] { "Apple" }, products.Map(builder, "Price > 1", "Category.Name, Price desc", 1, 1).Select(x => x.Name));
        // with a skip and no order, the key orders
        Assert.Equal(new[] { 2, 3 }, products.Map(builder, skip: 1).Select(x => x.Id));
        // Top alone adds no ordering, so source order gives 3 then 1.
        Assert.Equal(new[] { 3, 1 }, products.Map(builder, top: 2).Select(x => x.Id));
    }

    [Fact]
    public void Include_gives_one_path_per_name()
    {
        Product apple = products.Single(x => x.Id == 1);
        var includes = builder.Include("Category, x.Tags");
        Assert.Equal(new object[] { apple.Category, apple.Tags }, includes.Select(x => x.Compile()(apple)));
    }

    [Fact]
    public void Response_projection_takes_navigations_only_when_included()
    {
        var responses = new ExpressionBuilder<Product, ProductResponse>("x", null);
        ProductResponse apple = products.Map(responses, "Id == 1").Single();
        // Category stays null without an include, even though Apple has one.
        Assert.Equal(new object[] { 1, "Apple", 2m, null }, new object[] { apple.Id, apple.Name, apple.Price, apple.Category });
        // Including Category fills it with the very same shared instance.
        Assert.Same(fruit, products.Map(responses, "Id == 1", include: "Category").Single().Category);
    }
}
