/*
 * Binds tb_data_lookup rows to data_lookupViewModel through the generic Repository base, adding
 * only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入欄位對照
    /// </summary>
    public class FileImportDataLookupRepository : Repository<tb_data_lookup, data_lookupViewModel>
    {
        public FileImportDataLookupRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
