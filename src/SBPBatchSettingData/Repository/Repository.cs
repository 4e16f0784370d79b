/*
 * Non-generic helper holding a context, a login name and a repository name. IsNlogAudit reports
 * whether tb_audit_table_settings has a row whose tablename equals the given controller name.
 * GetLoginInfo joins the current ASP.NET request's client address and user agent with the given
 * separator.
 */
using System;
using System.Linq;
using System.Web;
using SBPBatchSettingData.Models;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 稽核設定與登入資訊
    /// </summary>
    public class Repository : IDisposable
    {
        private CommSBPEntities db;
        private string loginUserName;
        private string repository_name;

        public Repository(CommSBPEntities db, string loginUserName, string repository_name)
        {
            this.db = db;
            this.loginUserName = loginUserName;
            this.repository_name = repository_name;
        }

        /// <summary>
        /// 稽核資料表設定有此 Controller 者寫入 NLog
        /// </summary>
        public bool IsNlogAudit(string controller, string action)
        {
            return db.tb_audit_table_settings.Any(x => x.tablename == controller);
        }

        /// <summary>
        /// 用戶端位址與瀏覽器
        /// </summary>
        public string GetLoginInfo(string separator)
        {
            // With no current HTTP context, for example when called outside a request, the
            // null-conditional yields a null request and an empty string is returned. Example:
            // separator "|" gives the address and the user agent joined by "|".
            HttpRequest request = HttpContext.Current?.Request;
            return request == null ? "" : string.Join(separator, request.UserHostAddress, request.UserAgent);
        }

        /// <summary>
        /// 資料內容由呼叫端釋放
        /// </summary>
        public void Dispose()
        {
        }
    }
}
