/*
 * Sets up routing, model validation, JSON output and the data services of the shop example.
 */
using Newtonsoft.Json;
using Selmelia.Data;
using Selmelia.WebApi;
using Selmelia.WebApi.Filters;
using System.Web.Http;

namespace Shop
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
            // Checks bound models before actions run; the tests clear it to reach the service's
            // own validation.
            config.Filters.Add(new ValidateModelActionFilterAttribute());
            // A product's category and tags lead back to it; Json.NET leaves those loops out.
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // The two namespaces name where the models and the responses live; the assemblies are
            // the example's own, the web layer's and the data layer's.
            DataServices.Configure(config, "Shop.Models", "Shop.Responses", new[] { typeof(WebApiConfig).Assembly, typeof(DataServices).Assembly, typeof(UnitOfWork).Assembly });
        }
    }
}
