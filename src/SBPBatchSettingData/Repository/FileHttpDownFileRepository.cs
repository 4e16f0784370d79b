/*
 * Binds tb_file_http_downfile rows to file_http_downfileViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 下載檔案步驟(tb_file_http_downfile)
    /// </summary>
    public class FileHttpDownFileRepository : Repository<tb_file_http_downfile, file_http_downfileViewModel>
    {
        public FileHttpDownFileRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
