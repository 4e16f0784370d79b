using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace LandeTo.Areas.HelpPage
{
    /// <summary>
    /// Use this class to customize the Help Page.
    /// For example you can set a custom <see cref="System.Web.Http.Description.IDocumentationProvider"/> to supply the documentation
    /// or you can provide the samples for the requests/responses.
    /// </summary>
    public static class HelpPageConfig
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is a place where a lot of configuration takes place")]
        public static void Register(HttpConfiguration config)
        {
           // HttpContext.Current must be non-null when Register runs, or MapPath cannot be
           // reached. The XML file must exist under App_Data.
           config.SetDocumentationProvider(new XmlDocumentationProvider(HttpContext.Current.Server.MapPath("~/App_Data/XmlDocument.xml")));


            
            // Binary BSON can't be shown as a readable sample, so the help page shows this fixed
            // text for application/bson.
            config.SetSampleForMediaType(
                    new TextSample("Binary JSON content. See http://bsonspec.org for details."),
                    new MediaTypeHeaderValue("application/bson"));

            
            

        }





    }



}
