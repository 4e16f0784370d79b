/*
 * Binds tb_file_export_hk_table rows to file_export_hk_tableViewModel through the generic
 * Repository base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HK 檔案匯出資料表
    /// </summary>
    public class FileExportHKTableRepository : Repository<tb_file_export_hk_table, file_export_hk_tableViewModel>
    {
        public FileExportHKTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
