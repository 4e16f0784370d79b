/*
 * Binds tb_file_export_script_table rows to file_export_script_tableViewModel through the generic
 * Repository base, adding only a constructor that passes its four arguments on unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出指令碼資料表
    /// </summary>
    public class FileExportScriptTableRepository : Repository<tb_file_export_script_table, file_export_script_tableViewModel>
    {
        public FileExportScriptTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
