/*
 * Binds tb_file_exported_sql rows to file_exported_sqlViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出SQL
    /// </summary>
    public class FileExportedSQLRepository : Repository<tb_file_exported_sql, file_exported_sqlViewModel>
    {
        public FileExportedSQLRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
