/*
 * Sets up a Web API configuration so that entity types without a hand-written controller can still
 * be served. It builds a dependency resolver context over the given assemblies and adds an
 * entity-controller resolver to it. It then makes that context the configuration's resolver, wraps
 * the existing controller selector, and swaps in a validation exception handler.
 */
using System;
using System.Net.Http;
using System.Net.Mime;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Routing;
using Selmelia.Parsing;

namespace Selmelia.WebApi
{
    public static class DataServices
    {
        public static DependencyResolverContext Configure(HttpConfiguration configuration, string modelsNamespace, string serviceResponseNamespace, Assembly[] assemblies)
        {
            DependencyResolverContext ctx = new DependencyResolverContext(assemblies);
            ctx.TypeResolvers.Add(new EntityControllerResolver(LifeType.TransientPerScope));
            configuration.DependencyResolver = new WebApiDependencyResolver(ctx);
            // The current selector is read inside the same call, before Replace runs, so it is
            // still the previous one and becomes the fallback; reading it after the Replace would
            // return the new selector itself.
            configuration.Services.Replace(typeof(IHttpControllerSelector), new EntityApiControllerSelector(configuration, modelsNamespace, serviceResponseNamespace, assemblies, configuration.Services.GetHttpControllerSelector()));
            configuration.Services.Replace(typeof(IExceptionHandler), new ValidationExceptionHandler());
            // The caller gets the same context back, so it can register further type resolvers on
            // it.
            return ctx;
        }
    }
}
