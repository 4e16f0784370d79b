using System;
using System.IO;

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
        /// 於 folder 下當日(yyyyMMdd)資料夾之 file_name 附加一行紀錄
        /// </summary>
        public static void WriteTodayFolderLog(string folder, string file_name, string message)
        {
            string today = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(today);
            File.AppendAllText(Path.Combine(today, file_name), message + Environment.NewLine);
        }
    }
}
