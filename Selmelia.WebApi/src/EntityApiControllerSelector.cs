/*
 * A controller selector that defers to the previous selector. Only when that selector reports 404
 * or returns null does it build a descriptor for a generic controller interface, closed over model
 * types named by the route's "controller" value. A plain name maps to IEntityApiController, with a
 * second type argument when a matching response type exists. A name containing "__" maps to
 * IManyToManyApiController. Because these descriptor types are interfaces, the instances must come
 * from the configuration's dependency resolver. Type lookups are case-insensitive scans of the
 * given assemblies, cached per full name.
 */
using Selmelia.Parsing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Routing;

namespace Selmelia.WebApi
{
    public class EntityApiControllerSelector : IHttpControllerSelector
    {
        private HttpConfiguration _config;
        private string modelNamespace;
        private Assembly[] assemblies;
        private string responseNamespace;

        public IHttpControllerSelector PreviousSelector { get; set; }

        /// <summary>
        /// Only successful lookups are stored, so an unknown name rescans all assemblies on every
        /// request.
        /// </summary>
        private ConcurrentDictionary<string, Type> typesCache = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// This overload leaves PreviousSelector, the namespaces and the assemblies unset.
        /// PreviousSelector must be assigned before SelectController runs, and it is the only one
        /// with a public setter.
        /// </summary>
        public EntityApiControllerSelector(HttpConfiguration configuration)
        {
            _config = configuration;
        }

        public EntityApiControllerSelector(HttpConfiguration configuration, string modelNamespace, string responseNamespace, Assembly[] assemblies, IHttpControllerSelector previousSelector)
        {
            _config = configuration;
            this.modelNamespace = modelNamespace;
            this.responseNamespace = responseNamespace;
            this.PreviousSelector = previousSelector;
            this.assemblies = assemblies;
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            HttpControllerDescriptor ctrl;
            try
            {
                // Asking the previous selector first means that hand-written controllers take
                // priority over generated ones.
                ctrl = PreviousSelector.SelectController(request);
            }
            catch (HttpResponseException ex) when (ex.Response.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 is handled here; any other HttpResponseException from the previous
                // selector propagates.
                return ResolveModelController(request);
            }

            if (ctrl == null)
            {
                ctrl = ResolveModelController(request);
            }
            return ctrl;
        }

        private HttpControllerDescriptor ResolveModelController(HttpRequestMessage request)
        {
            IHttpRouteData routeData = request.GetRouteData();
            if (routeData == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            object controller;
            if (!routeData.Values.TryGetValue("controller", out controller))
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // For example, "Order__Product" splits into relations[0] "Order" and relations[1]
            // "Product". Any segment after the second is ignored.
            if (((string)controller).Contains("__"))
            {
                string[] relations = Regex.Split((string)controller, "__");
                Type right = ResolveType($"{modelNamespace}.{relations[0]}");
                if (right == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }
                Type left = ResolveType($"{modelNamespace}.{relations[1]}");
                if (left == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                // The response type is named after the second segment's resolved type, for example
                // Product gives "ProductResponse".
                Type responseType = responseNamespace != null ? ResolveType($"{responseNamespace}.{left.Name}Response") : null;
                if (responseType != null)
                {
                    Type controllerType = typeof(IManyToManyApiController<,,>);
                    controllerType = controllerType.MakeGenericType(new Type[] { right, left, responseType });
                    // The descriptor name is the CLR name of the closed generic, such as
                    // "IManyToManyApiController`3", not the route value.
                    return new HttpControllerDescriptor(_config, controllerType.Name, controllerType);
                }
                else
                {
                    Type controllerType = typeof(IManyToManyApiController<,>);
                    controllerType = controllerType.MakeGenericType(new Type[] { right, left });
                    return new HttpControllerDescriptor(_config, controllerType.Name, controllerType);
                }
            }
            else
            {
                // Lookup ignores case, so the route value "customer" with namespace "App.Models"
                // finds App.Models.Customer.
                Type model = ResolveType($"{modelNamespace}.{controller}");
                if (model == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                // A null responseNamespace skips the lookup and selects the single-argument
                // interface.
                Type responseType = responseNamespace != null ? ResolveType($"{responseNamespace}.{controller}Response") : null;
                if (responseType != null)
                {
                    Type controllerType = typeof(IEntityApiController<,>);
                    controllerType = controllerType.MakeGenericType(new Type[] { model, responseType });
                    return new HttpControllerDescriptor(_config, controllerType.Name, controllerType);
                }
                else
                {
                    Type controllerType = typeof(IEntityApiController<>);
                    controllerType = controllerType.MakeGenericType(new Type[] { model });
                    return new HttpControllerDescriptor(_config, controllerType.Name, controllerType);
                }
            }
        }

        /// <summary>
        /// The first assembly, in array order, that contains the name wins.
        /// </summary>
        private Type ResolveType(string name)
        {
            Type type;
            if (!typesCache.TryGetValue(name, out type))
            {
                foreach (Assembly assembly in assemblies)
                {
                    type = assembly.GetType(name, false, true);
                    if (type != null)
                        break;
                }
                if (type != null)
                {
                    // Two concurrent requests may both scan for the same name; TryAdd simply keeps
                    // the first result stored.
                    typesCache.TryAdd(name, type);
                }
            }
            return type;
        }

        /// <summary>
        /// The mapping lists only the previous selector's controllers, so generated entity
        /// controllers never appear in it.
        /// </summary>
        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return PreviousSelector.GetControllerMapping();
        }
    }
}
