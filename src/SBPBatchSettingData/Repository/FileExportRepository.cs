/*
 * Maps tb_file rows onto file_exportViewModel through the generic Repository base. Every operation
 * is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出設定
    /// </summary>
    public class FileExportRepository : Repository<tb_file, file_exportViewModel>
    {
        public FileExportRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
