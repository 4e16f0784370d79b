/*
 * Repository over tb_table_set viewed as sql_statementViewModel; all queries and writes come from
 * the generic Repository base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表執行設定之 SQL 敘述
    /// </summary>
    public class SqlStatementRepository : Repository<tb_table_set, sql_statementViewModel>
    {
        public SqlStatementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
