/*
 * Binds tb_file_exported_header rows to file_exported_headerViewModel through the generic
 * Repository base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出表頭
    /// </summary>
    public class FileExportedHeaderRepository : Repository<tb_file_exported_header, file_exported_headerViewModel>
    {
        public FileExportedHeaderRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
