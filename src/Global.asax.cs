/*
 * Starts the application by registering areas, the Web API configuration and MVC routes, and gives
 * Web API requests session access. After a handler is mapped, a plain HttpControllerHandler is
 * replaced by a subclass marked IRequiresSessionState so that ASP.NET loads the session for it.
 * Once the request state is acquired, the session's logged-in user becomes Context.User.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.WebHost;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using SBPBatchSettingData.ViewModel;

namespace LandeTo
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            // Web API configuration runs before the MVC routes are registered, so its routes enter
            // the shared route table first.
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }

        /// <summary>
        /// Web API 請求使用工作階段(登入使用者存於 Session["user"])
        /// </summary>
        protected void Application_PostMapRequestHandler(object sender, EventArgs e)
        {
            // A handler that already requires session is left alone.
            if (Context.Handler is HttpControllerHandler && !(Context.Handler is IRequiresSessionState))
            {
                Context.Handler = new SessionControllerHandler(Request.RequestContext.RouteData);
            }
        }

        protected void Application_PostAcquireRequestState(object sender, EventArgs e)
        {
            if (Context.Session?["user"] is userViewModel user)
            {
                // The principal gets null roles, so IsInRole on it returns false.
                Context.User = new GenericPrincipal(new GenericIdentity(user.userName), null);
            }
        }

        private class SessionControllerHandler : HttpControllerHandler, IRequiresSessionState
        {
            public SessionControllerHandler(RouteData routeData) : base(routeData)
            {
            }
        }
    }
}
