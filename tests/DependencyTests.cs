/*
 * Checks how the configured resolver builds objects and how long they live. Controllers come back
 * new on each request, while one unit of work is shared within a scope and differs between scopes.
 * Types that cannot be built resolve to null rather than throwing.
 */
using Selmelia.Data;
using Selmelia.WebApi;
using Shop;
using Shop.Models;
using System;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Xunit;

public class DependencyTests
{
    private readonly HttpConfiguration config = new HttpConfiguration();

    public DependencyTests()
    {
        WebApiConfig.Register(config);
    }

    [Fact]
    public void A_controller_resolves_down_to_the_context_with_its_lifetimes()
    {
        // Declared outside the scope so it can be checked after the scope is disposed.
        UnitOfWork unitOfWork;
        using (var scope = config.DependencyResolver.BeginScope())
        {
            // the controller resolver comes before the assemblies, and its controllers are transient
            var controller = scope.GetService(typeof(IEntityApiController<Product>));
            Assert.IsType<EntityApiController<Product>>(controller);
            // Transient: a second request gives another instance.
            Assert.NotSame(controller, scope.GetService(typeof(IEntityApiController<Product>)));

            unitOfWork = (UnitOfWork)scope.GetService(typeof(IUnitOfWork));
            // Within one scope the unit of work is the same instance.
            Assert.Same(unitOfWork, scope.GetService(typeof(IUnitOfWork)));
            Assert.IsType<ShopContext>(unitOfWork.DbContext);
            using (var other = config.DependencyResolver.BeginScope())
            {
                // Another scope builds its own unit of work.
                Assert.NotSame(unitOfWork, other.GetService(typeof(IUnitOfWork)));
            }
        }
        // Disposing the scope disposed the unit of work, so it refuses to hand out repositories.
        Assert.Throws<InvalidOperationException>(() => unitOfWork.GetRepository<Product>());
    }

    [Fact]
    public void What_cant_be_built_is_null()
    {
        // the selector is in the assemblies, but it needs an HttpConfiguration
        Assert.Null(config.DependencyResolver.GetService(typeof(IHttpControllerSelector)));
        // Nothing in the assemblies implements it, so the answer is null.
        Assert.Null(config.DependencyResolver.GetService(typeof(IFormatProvider)));
        // An implementer found in the assemblies is built and returned.
        Assert.IsType<ValidationExceptionHandler>(config.DependencyResolver.GetService(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler)));
    }
}
