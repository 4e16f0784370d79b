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
            string text = Regex.Replace(sql.Trim(), @"\s+", " ");
            text = Regex.Replace(text, @"\b(select|from|where|and|or|group by|order by|having|insert into|values|update|set|delete from|inner join|left join|right join|join|on|union all|union)\b",
                m => m.Value.ToUpperInvariant(), RegexOptions.IgnoreCase);
            return Regex.Replace(text, @"\s+\b(FROM|WHERE|AND|OR|GROUP BY|ORDER BY|HAVING|VALUES|SET|INNER JOIN|LEFT JOIN|RIGHT JOIN|UNION ALL|UNION)\b", "\n$1");
        }

        /// <summary>
        /// 寫入當日資料夾(folder/yyyyMMdd/filename)之記錄；非 Windows 上之磁碟路徑(如 c:\ibs\log)改寫於應用程式 App_Data 下(App_Data/ibs/log)
        /// </summary>
        public static void WriteTodayFolderLog(string folder, string filename, string message)
        {
            if (Path.DirectorySeparatorChar != '\\' && Regex.IsMatch(folder, @"^[A-Za-z]:\\"))
            {
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", folder.Substring(3).Replace('\\', '/'));
            }
            string dir = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, filename), message + Environment.NewLine);
        }
    }
}
