/*
 * Adds a write-only text/csv output format for any type that is, or implements, IEnumerable<T>.
 * ItemType finds T, which decides the CSV columns, and CsvExtensions.ToCsv builds the whole body
 * in memory with a header row before it is written to the stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using LandeTo.Helpers;

namespace LandeTo.MediaTypes
{
    /// <summary>
    /// 以 text/csv 輸出清單(IEnumerable&lt;T&gt;)：首列為欄位名稱，每筆一列
    /// </summary>
    public class CsvMediaTypeFormatter : MediaTypeFormatter
    {
        public CsvMediaTypeFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/csv"));
            // UTF-8 without a byte-order mark, so the output begins directly with the header text.
            SupportedEncodings.Add(new UTF8Encoding(false));
        }

        public override bool CanReadType(Type type)
        {
            return false;
        }

        public override bool CanWriteType(Type type)
        {
            return ItemType(type) != null;
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            Encoding encoding = SelectCharacterEncoding(content == null ? null : content.Headers);
            // A null value is treated as an empty sequence, which writes only the header row.
            byte[] bytes = encoding.GetBytes(CsvExtensions.ToCsv((IEnumerable)value ?? new object[0], ItemType(type), true));
            writeStream.Write(bytes, 0, bytes.Length);
            // The write has already completed, so a finished task is returned.
            return Task.FromResult(0);
        }

        private static Type ItemType(Type type)
        {
            // The type itself is checked first, so a declared IEnumerable<T> is found. When
            // several IEnumerable<> interfaces exist, the first one GetInterfaces returns wins;
            // for example, List<Foo> yields Foo.
            return new[] { type }.Concat(type.GetInterfaces())
                .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                .Select(t => t.GetGenericArguments()[0]).FirstOrDefault();
        }
    }
}
