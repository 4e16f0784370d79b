/*
 * Serves the MVC help pages from the Web API explorer. Index lists every API description, and Api
 * finds one by its friendly id and passes the media-type samples stored on the configuration to
 * the view through ViewBag.
 */
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;

namespace LandeTo.Areas.HelpPage.Controllers
{
    /// <summary>
    /// API 說明頁
    /// </summary>
    public class HelpController : Controller
    {
        public ActionResult Index()
        {
            return View(GlobalConfiguration.Configuration.Services.GetApiExplorer().ApiDescriptions);
        }

        public ActionResult Api(string apiId)
        {
            var description = GlobalConfiguration.Configuration.Services.GetApiExplorer().ApiDescriptions
                .FirstOrDefault(d => d.GetFriendlyId() == apiId);
            // An apiId that matches no description, including null, gives 404.
            if (description == null)
            {
                return HttpNotFound();
            }
            ViewBag.Samples = GlobalConfiguration.Configuration.GetSamples();
            return View(description);
        }
    }
}
