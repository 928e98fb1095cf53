/*
 * Adapts a DependencyResolverContext to Web API's IDependencyResolver. Root lookups go straight to
 * the context, and each BeginScope wraps a newly created context scope in a
 * DependencyScopeAdapter. Disposing the resolver disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;

namespace Selmelia.WebApi
{
    public class WebApiDependencyResolver : IDependencyResolver
    {
        private DependencyResolverContext context;

        public WebApiDependencyResolver(DependencyResolverContext context)
        {
            this.context = context;
        }

        public IDependencyScope BeginScope()
        {
            return new DependencyScopeAdapter(context.CreateScope());
        }

        public void Dispose()
        {
            context.Dispose();
        }

        public object GetService(Type serviceType)
        {
            return context.GetService(serviceType);
        }

        /// <summary>
        /// As in DependencyScopeAdapter, this yields at most one item and nothing when GetService
        /// returns null.
        /// </summary>
        public IEnumerable<object> GetServices(Type serviceType)
        {
            var service = GetService(serviceType);
            if (service != null) yield return service;
        }
    }
}
