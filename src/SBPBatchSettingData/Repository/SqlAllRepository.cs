using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SQL 執行設定(含迴圈資料 SQL)
    /// </summary>
    public class SqlAllRepository : Repository<tb_table_set, sql_allViewModel>
    {
        public SqlAllRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
