/*
 * Binds tb_file_import_before_sql rows to file_import_before_sqlViewModel through the generic
 * Repository base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入前 SQL 敘述
    /// </summary>
    public class FileImportBeforeSQLRepository : Repository<tb_file_import_before_sql, file_import_before_sqlViewModel>
    {
        public FileImportBeforeSQLRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
