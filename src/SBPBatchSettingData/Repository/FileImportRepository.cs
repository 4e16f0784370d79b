/*
 * Maps tb_file rows onto file_importViewModel through the generic Repository base. Every operation
 * is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯入設定(tb_file)
    /// </summary>
    public class FileImportRepository : Repository<tb_file, file_importViewModel>
    {
        public FileImportRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
