/*
 * Maps tb_file_ext_set rows onto file_import_extensionViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入副檔名設定
    /// </summary>
    public class FileImportExtensionRepository : Repository<tb_file_ext_set, file_import_extensionViewModel>
    {
        public FileImportExtensionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
