/*
 * Standalone static helpers for exception text, SQL layout and daily log files; none shares state
 * or calls another.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SBPUTIL
{
    public static class util
    {
        /// <summary>
        /// 例外訊息，含內部例外
        /// </summary>
        public static string GetException(this Exception ex)
        {
            string message = ex.Message;
            // Walks InnerException links to the end; outer "A" with inner "B" gives "A B".
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message += " " + inner.Message;
            }
            return message;
        }

        /// <summary>
        /// SQL 格式化：關鍵字大寫，主要子句換行
        /// </summary>
        public static string format_sql(string sql)
        {
            // Collapsing whitespace first lets multi-word keywords such as "group   by" match; sql
            // must not be null.
            string text = Regex.Replace(sql.Trim(), @"\s+", " ");
            text = Regex.Replace(text, @"\b(select|from|where|and|or|group by|order by|having|insert into|values|update|set|delete from|inner join|left join|right join|join|on|union all|union)\b",
                m => m.Value.ToUpperInvariant(), RegexOptions.IgnoreCase);
            // Case-sensitive, so it relies on the uppercasing above: "select a from t where x=1"
            // becomes "SELECT a\nFROM t\nWHERE x=1".
            return Regex.Replace(text, @"\s+\b(FROM|WHERE|AND|OR|GROUP BY|ORDER BY|HAVING|VALUES|SET|INNER JOIN|LEFT JOIN|RIGHT JOIN|UNION ALL|UNION)\b", "\n$1");
        }

        /// <summary>
        /// 於 folder 下當日(yyyyMMdd)資料夾之 file_name 附加一行紀錄
        /// </summary>
        public static void WriteTodayFolderLog(string folder, string file_name, string message)
        {
            // Uses the local date; CreateDirectory does nothing if the folder exists, and
            // AppendAllText creates the file when it is missing.
            string today = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(today);
            File.AppendAllText(Path.Combine(today, file_name), message + Environment.NewLine);
        }
    }
}
