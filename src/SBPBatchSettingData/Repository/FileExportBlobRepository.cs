/*
 * Ties tb_file rows to file_export_blobViewModel via the generic Repository base, so this view
 * model shares the tb_file table with the other tb_file repositories here.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// BLOB 檔案匯出設定
    /// </summary>
    public class FileExportBlobRepository : Repository<tb_file, file_export_blobViewModel>
    {
        public FileExportBlobRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
