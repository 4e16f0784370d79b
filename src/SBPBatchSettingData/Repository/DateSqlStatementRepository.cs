/*
 * Plain repository for the SQL statements that supply a date loop's dates, mapping
 * tb_date_sql_statement to date_sql_statementViewModel through the generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 日期迴圈之日期 SQL
    /// </summary>
    public class DateSqlStatementRepository : Repository<tb_date_sql_statement, date_sql_statementViewModel>
    {
        public DateSqlStatementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
