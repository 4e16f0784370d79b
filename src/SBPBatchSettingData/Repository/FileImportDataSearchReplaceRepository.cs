/*
 * Binds tb_data_search_replace rows to data_search_replaceViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 匯入欄位搜尋取代
    /// </summary>
    public class FileImportDataSearchReplaceRepository : Repository<tb_data_search_replace, data_search_replaceViewModel>
    {
        public FileImportDataSearchReplaceRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
