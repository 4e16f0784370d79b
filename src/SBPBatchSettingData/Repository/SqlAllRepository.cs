/*
 * Thin subclass of ForRepository for sql_allViewModel; it adds no members and passes its four
 * constructor arguments straight to the base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SQL 執行設定：與資料迴圈同為資料表執行設定(tb_table_set)及其迴圈之資料 SQL、最後資料 SQL
    /// </summary>
    public class SqlAllRepository : ForRepository<sql_allViewModel>
    {
        public SqlAllRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
