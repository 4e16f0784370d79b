/*
 * Maps tb_file rows onto file_export_hkViewModel through the generic Repository base. All
 * behaviour is inherited, and the constructor forwards its arguments unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HK 檔案匯出設定
    /// </summary>
    public class FileExportHKRepository : Repository<tb_file, file_export_hkViewModel>
    {
        public FileExportHKRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
