/*
 * Binds tb_file_zip_exec_log rows, the zip execution records, to file_zip_exec_logViewModel
 * through the generic Repository; nothing is added beyond a constructor that forwards its
 * arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 壓縮執行記錄(tb_file_zip_exec_log)
    /// </summary>
    public class FileZipExecLogRepository : Repository<tb_file_zip_exec_log, file_zip_exec_logViewModel>
    {
        public FileZipExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
