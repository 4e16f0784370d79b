/*
 * Binds tb_for_data_sql_statement rows, the data-source SQL of a For loop, to
 * for_data_sql_statementViewModel through the generic Repository. ForRepository also writes this
 * table alongside tb_table_set.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料迴圈(For)之資料來源 SQL
    /// </summary>
    public class ForDataSqlStatementRepository : Repository<tb_for_data_sql_statement, for_data_sql_statementViewModel>
    {
        public ForDataSqlStatementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
