/*
 * Ties tb_file rows to file_export_allViewModel through the generic Repository base. Only a
 * constructor is added, and it passes all four arguments to the base unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出設定(全部)
    /// </summary>
    public class FileExportAllRepository : Repository<tb_file, file_export_allViewModel>
    {
        public FileExportAllRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
