/*
 * Binds tb_file_export_exec_log rows to file_export_exec_logViewModel through the generic
 * Repository base. Its only member is a constructor that forwards the context, user name,
 * repository name and action.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出執行紀錄
    /// </summary>
    public class FileExportExecLogRepository : Repository<tb_file_export_exec_log, file_export_exec_logViewModel>
    {
        public FileExportExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
