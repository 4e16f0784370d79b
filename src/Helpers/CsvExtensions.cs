using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace LandeTo.Helpers
{
    /// <summary>
    /// 清單轉為 CSV 文字(RFC 4180：含逗號、引號、換行之欄位以雙引號括住，引號重複)
    /// </summary>
    public static class CsvExtensions
    {
        public static string ToCsv<T>(this IEnumerable<T> items, bool header)
        {
            return ToCsv(items, typeof(T), header);
        }

        public static string ToCsv(System.Collections.IEnumerable items, Type itemType, bool header)
        {
            PropertyInfo[] properties = itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
            List<string> lines = new List<string>();
            if (header)
            {
                lines.Add(string.Join(",", properties.Select(p => Field(p.Name))));
            }
            foreach (object item in items)
            {
                lines.Add(string.Join(",", properties.Select(p => Field(Text(p.GetValue(item))))));
            }
            return string.Join("\r\n", lines) + "\r\n";
        }

        private static string Text(object value)
        {
            switch (value)
            {
                case null: return "";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Field(string text)
        {
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
    }
}
