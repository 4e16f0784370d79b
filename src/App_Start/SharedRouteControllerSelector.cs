/*
 * Narrows the matched attribute-route sub-routes to those whose actions all belong to one
 * controller, then hands the request to the default selector. That controller is the one owning
 * the first action of the first sub-route, so a URL declared by several controllers reaches the
 * default logic as if only one had declared it.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;

namespace LandeTo
{
    /// <summary>
    /// 同一路由由多個 Controller 宣告時(api/tb_file_ext_set/get_insert_sql/{exec_file_seq} 等)，由第一個 Controller 回應
    /// </summary>
    public class SharedRouteControllerSelector : DefaultHttpControllerSelector
    {
        public SharedRouteControllerSelector(HttpConfiguration configuration) : base(configuration)
        {
        }

        public override HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            IHttpRouteData routeData = request.GetRouteData();
            IHttpRouteData[] subRoutes = routeData?.GetSubRoutes()?.ToArray();
            // With no route data, or with zero or one sub-route, the request passes through
            // unchanged.
            if (subRoutes != null && subRoutes.Length > 1)
            {
                // Each attribute route carries its actions as an array in the DataTokens entry
                // "actions"; element 0 of the first sub-route decides the controller.
                HttpControllerDescriptor first = ((HttpActionDescriptor[])subRoutes[0].Route.DataTokens["actions"])[0].ControllerDescriptor;
                routeData.Values["MS_SubRoutes"] = subRoutes
                    .Where(s => ((HttpActionDescriptor[])s.Route.DataTokens["actions"]).All(a => a.ControllerDescriptor == first)).ToArray();
            }
            return base.SelectController(request);
        }
    }
}
