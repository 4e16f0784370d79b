/*
 * Binds tb_file_export_blob_table rows to file_export_blob_tableViewModel through the generic
 * Repository base. The class adds nothing but a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次服務_EXPORT_DATA作業_指定表轉入BLOB參數資料表
    /// </summary>
    public class FileExportBlobTableRepository : Repository<tb_file_export_blob_table, file_export_blob_tableViewModel>
    {
        public FileExportBlobTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
