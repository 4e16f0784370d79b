/*
 * Holds the state shared by the file and folder browsers: the context, login user, repository and
 * action names, an error flag with messages, and the row count of the last page. Subclasses wrap
 * each operation in Run, which turns an exception, or a DidError set during the work, into a
 * failure message. They pass in-memory lists through Page to sort, count and slice them, and
 * GetTotalRows then reports the count Page stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SBPBatchSettingData.Models;
using SBPUTIL;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案、資料夾瀏覽共用：結果狀態、筆數與分頁
    /// </summary>
    public class BrowserRepository
    {
        protected CommSBPEntities db;
        public string loginUserName;
        protected string repository_name;
        protected string action;
        /// <summary>
        /// The count before paging, written only by Page; it stays zero until Page runs.
        /// </summary>
        protected int totalRows;

        public bool DidError { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }

        public BrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
        {
            this.db = db;
            this.loginUserName = loginUserName;
            this.repository_name = repository_name;
            this.action = action;
        }

        /// <summary>
        /// Disposes the context, so the instance cannot query afterwards.
        /// </summary>
        public void Close()
        {
            db.Dispose();
        }

        public int GetTotalRows()
        {
            return totalRows;
        }

        /// <summary>
        /// 依名稱排序(order_type true 遞增)、分頁(pageSize 0 為全部)
        /// </summary>
        protected List<T> Page<T>(IEnumerable<T> rows, Func<T, string> name, int pageSize, int pageNumber, bool order_type)
        {
            // Ordinal comparison sorts by character code, so "B" sorts before "a".
            List<T> list = (order_type ? rows.OrderBy(name, StringComparer.Ordinal) : rows.OrderByDescending(name, StringComparer.Ordinal)).ToList();
            totalRows = list.Count;
            // A pageNumber below 1 counts as 1. With pageSize 10 and pageNumber 3 it skips 20 and
            // takes 10.
            return pageSize > 0 ? list.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize).ToList() : list;
        }

        /// <summary>
        /// 萬用字元(* ?)是否符合名稱
        /// </summary>
        protected static bool Like(string name, string keyword)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and a dot.
            // For example, keyword "a*.txt" becomes ^a.*\.txt$, and an empty keyword becomes ^.*$,
            // which matches every name.
            string pattern = "^" + Regex.Escape(string.IsNullOrEmpty(keyword) ? "*" : keyword).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // The match ignores case; a null name makes Regex.IsMatch throw.
            return Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 執行一項動作，成功設定 Message "{message}成功"，失敗設定 DidError、ErrorMessage 與 "{message}失敗"
        /// </summary>
        protected T Run<T>(string message, Func<T> work)
        {
            try
            {
                T result = work();
                // work may report failure by setting DidError instead of throwing; its result is
                // then dropped.
                if (!DidError)
                {
                    Message = string.Format("{0}成功", message);
                    return result;
                }
            }
            catch (Exception ex)
            {
                DidError = true;
                ErrorMessage = util.GetException(ex);
            }
            // Reached on an exception or when DidError is set. This method never clears DidError,
            // so once it is set on an instance, every later Run also ends here and returns
            // default.
            Message = string.Format("{0}失敗", message);
            return default(T);
        }

        /// <summary>
        /// 查無資料
        /// </summary>
        protected void NotFound()
        {
            // When called from inside a Run, this makes the surrounding Run return default with a
            // failure message.
            DidError = true;
            ErrorMessage = "查無資料";
        }
    }
}
