/*
 * Binds tb_file_http_up rows to file_http_upViewModel through the generic Repository base, adding
 * only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 上傳步驟(tb_file_http_up)
    /// </summary>
    public class FileHttpUpRepository : Repository<tb_file_http_up, file_http_upViewModel>
    {
        public FileHttpUpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
