/*
 * Binds tb_file_http_down_all rows to file_http_down_allViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 全部下載步驟(tb_file_http_down_all)
    /// </summary>
    public class FileHttpDownAllRepository : Repository<tb_file_http_down_all, file_http_down_allViewModel>
    {
        public FileHttpDownAllRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
