/*
 * Binds tb_for_lastdata_sql_statement rows, the last-data SQL of a For loop, to
 * for_lastdata_sql_statementViewModel through the generic Repository. ForRepository also maintains
 * this table with each table set.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料迴圈(For)之最後資料 SQL
    /// </summary>
    public class ForLastDataSqlStatementRepository : Repository<tb_for_lastdata_sql_statement, for_lastdata_sql_statementViewModel>
    {
        public ForLastDataSqlStatementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
