/*
 * Keeps help-page settings on the HttpConfiguration: a documentation provider registered as a
 * service, and one dictionary of samples per media type held in the configuration's Properties
 * under SampleKey. GetSamples creates that dictionary on first use and returns the same instance
 * afterwards, so SetSampleForMediaType and the help controller share it.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Description;

namespace LandeTo.Areas.HelpPage
{
    public static class HelpPageConfigurationExtensions
    {
        private const string SampleKey = "MS_HelpPageSamples";

        public static void SetDocumentationProvider(this HttpConfiguration config, IDocumentationProvider documentationProvider)
        {
            config.Services.Replace(typeof(IDocumentationProvider), documentationProvider);
        }

        /// <summary>
        /// 設定某媒體類型之範例，說明頁之各 API 皆顯示
        /// </summary>
        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            // Setting the same media type again replaces its earlier sample.
            GetSamples(config)[mediaType] = sample;
        }

        public static IDictionary<MediaTypeHeaderValue, object> GetSamples(this HttpConfiguration config)
        {
            return (IDictionary<MediaTypeHeaderValue, object>)config.Properties.GetOrAdd(SampleKey, k => new Dictionary<MediaTypeHeaderValue, object>());
        }
    }
}
