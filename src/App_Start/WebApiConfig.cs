/*
 * Registers Web API routing and services: attribute routes, the shared-route controller selector,
 * the CSV output formatter, and a conventional api/{controller}/{id} route with optional id.
 */
using System.Web.Http;
using System.Web.Http.Dispatcher;

namespace LandeTo
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            // Must run with attribute routes mapped, since the selector filters their sub-routes.
            config.Services.Replace(typeof(IHttpControllerSelector), new SharedRouteControllerSelector(config));
            config.Formatters.Add(new LandeTo.MediaTypes.CsvMediaTypeFormatter());

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
