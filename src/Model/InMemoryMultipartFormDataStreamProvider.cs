/*
 * Buffers every part of a multipart request in a MemoryStream and, after reading, sorts the parts.
 * A part with a Content-Disposition header but no file name becomes a string field in FormData,
 * and every other part stays in Files as HttpContent. GetStream records this choice per part in
 * isFormData, in the same order the base class fills Contents, and post-processing pairs the two
 * by index.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace LandeTo.Model
{
    /// <summary>
    /// 多部分表單讀入記憶體：欄位值在 FormData，檔案(有檔名之部分)在 Files
    /// </summary>
    public class InMemoryMultipartFormDataStreamProvider : MultipartStreamProvider
    {
        private readonly List<bool> isFormData = new List<bool>();

        public NameValueCollection FormData { get; } = new NameValueCollection();

        public List<HttpContent> Files { get; } = new List<HttpContent>();

        public override Stream GetStream(HttpContent parent, HttpContentHeaders headers)
        {
            ContentDispositionHeaderValue disposition = headers.ContentDisposition;
            // A part with no Content-Disposition header counts as a file.
            isFormData.Add(disposition != null && string.IsNullOrEmpty(disposition.FileName));
            return new MemoryStream();
        }

        /// <summary>
        /// 讀完後，表單欄位移入 FormData，檔案留在 Files
        /// </summary>
        public override async Task ExecutePostProcessingAsync()
        {
            for (int i = 0; i < Contents.Count; i++)
            {
                HttpContent content = Contents[i];
                if (isFormData[i])
                {
                    // Field names arrive quoted, and Trim removes the quotes. A repeated name adds
                    // another value under the same key.
                    FormData.Add(content.Headers.ContentDisposition.Name.Trim('"'), await content.ReadAsStringAsync());
                }
                else
                {
                    Files.Add(content);
                }
            }
        }
    }
}
