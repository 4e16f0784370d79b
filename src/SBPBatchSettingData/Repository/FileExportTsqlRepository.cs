/*
 * Maps tb_file rows onto file_export_tsqlViewModel through the generic Repository base. All
 * behaviour is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// T-SQL 檔案匯出設定
    /// </summary>
    public class FileExportTsqlRepository : Repository<tb_file, file_export_tsqlViewModel>
    {
        public FileExportTsqlRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
