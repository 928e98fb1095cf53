/*
 * Exposes a DependencyResolverScope to Web API as an IDependencyScope, passing every lookup and
 * the disposal through to the wrapped scope.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;

namespace Selmelia.WebApi
{
    public class DependencyScopeAdapter : IDependencyScope
    {
        private DependencyResolverScope resolver;

        public DependencyScopeAdapter(DependencyResolverScope resolver)
        {
            this.resolver = resolver;
        }

        public void Dispose()
        {
            resolver.Dispose();
        }

        public object GetService(Type serviceType)
        {
            return resolver.GetService(serviceType);
        }

        /// <summary>
        /// Built on GetService, so the sequence holds at most one item: the resolved service, or
        /// nothing when that lookup returns null.
        /// </summary>
        public IEnumerable<object> GetServices(Type serviceType)
        {
            var service = GetService(serviceType);
            if (service != null) yield return service;
        }
    }
}
