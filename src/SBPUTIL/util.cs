using System;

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
    }
}
