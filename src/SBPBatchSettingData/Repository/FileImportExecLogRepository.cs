/*
 * Binds tb_file_import_exec_log rows to file_import_exec_logViewModel through the generic
 * Repository base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯入執行記錄
    /// </summary>
    public class FileImportExecLogRepository : Repository<tb_file_import_exec_log, file_import_exec_logViewModel>
    {
        public FileImportExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
