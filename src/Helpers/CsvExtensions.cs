/*
 * Serializes a sequence to CSV text with CsvHelper under the invariant culture. The generic
 * overload passes typeof(T), so the header columns come from the declared element type given as
 * itemType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LandeTo.Helpers
{
    /// <summary>
    /// 清單轉為 CSV 文字(CsvHelper，RFC 4180)
    /// </summary>
    public static class CsvExtensions
    {
        public static string ToCsv<T>(this IEnumerable<T> items, bool header)
        {
            return ToCsv(items, typeof(T), header);
        }

        public static string ToCsv(IEnumerable items, Type itemType, bool header)
        {
            using (StringWriter writer = new StringWriter())
            using (CsvWriter csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = header }))
            {
                // Plain and nullable DateTime values both use a year-month-day, 24-hour pattern
                // that does not depend on server culture.
                csv.Context.TypeConverterOptionsCache.GetOptions<DateTime>().Formats = new[] { "yyyy-MM-dd HH:mm:ss" };
                csv.Context.TypeConverterOptionsCache.GetOptions<DateTime?>().Formats = new[] { "yyyy-MM-dd HH:mm:ss" };
                // The header is written from itemType before any item, so an empty sequence still
                // yields a header row when header is true.
                if (header)
                {
                    csv.WriteHeader(itemType);
                    csv.NextRecord();
                }
                foreach (object item in items)
                {
                    csv.WriteRecord(item);
                    csv.NextRecord();
                }
                return writer.ToString();
            }
        }
    }
}
