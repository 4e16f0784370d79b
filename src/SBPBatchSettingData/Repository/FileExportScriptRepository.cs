/*
 * Maps tb_file rows onto file_export_scriptViewModel through the generic Repository base. Every
 * operation is inherited, and the constructor only forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 指令碼檔案匯出設定
    /// </summary>
    public class FileExportScriptRepository : Repository<tb_file, file_export_scriptViewModel>
    {
        public FileExportScriptRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
