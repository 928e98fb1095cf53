/*
 * Registers the Web API configuration at startup, then creates any tables that are missing.
 */
using System.Web;
using System.Web.Http;

namespace Shop
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            using (var db = new ShopContext())
            {
                // The context is disposed right after, so no connection stays open for the
                // application's lifetime.
                db.CreateTables();
            }
        }
    }
}
