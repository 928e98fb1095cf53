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

        private ConcurrentDictionary<string, Type> typesCache = new ConcurrentDictionary<string, Type>();

        public EntityApiControllerSelector(HttpConfiguration configuration)
        {
            _config = configuration;
        }

        public EntityApiControllerSelector(HttpConfiguration configuration, string modelNamespace, string responseNamespace, Assembly[] assemblies, IHttpControllerSelector previusSelector)
        {
            _config = configuration;
            this.modelNamespace = modelNamespace;
            this.responseNamespace = responseNamespace;
            this.PreviousSelector = previusSelector;
            this.assemblies = assemblies;
        }

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            HttpControllerDescriptor ctrl;
            try
            {
                ctrl = PreviousSelector.SelectController(request);
            }
            catch (HttpResponseException ex) when (ex.Response.StatusCode == HttpStatusCode.NotFound)
            {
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
            object o;
            if (!routeData.Values.TryGetValue("controller", out o))
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            if (((string)o).Contains("__"))
            {
                string[] relations = Regex.Split((string)o, "__");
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

                Type relationType = responseNamespace != null ? ResolveType($"{responseNamespace}.{left.Name}Response") : null;
                if (relationType != null)
                {
                    Type controllerType3 = typeof(IManyToManyApiController<,,>);
                    controllerType3 = controllerType3.MakeGenericType(new Type[] { right, left, relationType });
                    return new HttpControllerDescriptor(_config, controllerType3.Name, controllerType3);
                }
                else
                {
                    Type controllerType2 = typeof(IManyToManyApiController<,>);
                    controllerType2 = controllerType2.MakeGenericType(new Type[] { right, left });
                    return new HttpControllerDescriptor(_config, controllerType2.Name, controllerType2);
                }
            }
            else
            {
                Type model = ResolveType($"{modelNamespace}.{o}");
                if (model == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                Type responseType = responseNamespace != null ? ResolveType($"{responseNamespace}.{o}Response") : null;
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
                    typesCache.TryAdd(name, type);
                }
            }
            return type;
        }

        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
        {
            return PreviousSelector.GetControllerMapping();
        }
    }
}
