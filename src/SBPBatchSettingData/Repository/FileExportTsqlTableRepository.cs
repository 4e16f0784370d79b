/*
 * Binds tb_file_export_tsql_table rows to file_export_tsql_tableViewModel through the generic
 * Repository base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// T-SQL 檔案匯出資料表
    /// </summary>
    public class FileExportTsqlTableRepository : Repository<tb_file_export_tsql_table, file_export_tsql_tableViewModel>
    {
        public FileExportTsqlTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
