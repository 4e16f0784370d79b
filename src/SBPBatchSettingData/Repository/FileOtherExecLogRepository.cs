/*
 * Binds tb_file_other_exec_log rows to file_other_exec_logViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案其他作業執行記錄
    /// </summary>
    public class FileOtherExecLogRepository : Repository<tb_file_other_exec_log, file_other_exec_logViewModel>
    {
        public FileOtherExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
