/*
 * Binds tb_file_export_sql_statement rows to file_export_sql_statementViewModel through the
 * generic Repository base, adding only a constructor that passes its four arguments on unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案匯出SQL陳述
    /// </summary>
    public class FileExportSqlStatementRepository : Repository<tb_file_export_sql_statement, file_export_sql_statementViewModel>
    {
        public FileExportSqlStatementRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
