/*
 * Runs caller-supplied SQL text against the context's database and reports the outcome through
 * Message, DidError and ErrorMessage instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SQL 執行設定與 SQL 之執行
    /// </summary>
    public class SqlRepository : Repository<tb_table_set, sqlViewModel>
    {
        public SqlRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 於資料庫執行 SQL
        /// </summary>
        public async Task ExecuteAsync(string sql_statement)
        {
            try
            {
                // Doubling braces stops ExecuteSqlRaw from reading literal { and } as parameter
                // placeholders; the call runs synchronously.
                int rows = db.Database.ExecuteSqlRaw(sql_statement.Replace("{", "{{").Replace("}", "}}"));
                // A negative count gets the plain success text; 3 affected rows gives the success
                // text with the count 3.
                Message = rows < 0 ? "執行成功" : string.Format("執行成功，影響{0}筆", rows);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so callers must check DidError.
                DidError = true;
                ErrorMessage = SBPUTIL.util.GetException(ex);
                Message = "執行失敗";
            }
        }
    }
}
