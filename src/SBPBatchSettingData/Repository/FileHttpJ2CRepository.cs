/*
 * Binds tb_file_http_j2c rows to file_http_j2cViewModel through the generic Repository base,
 * adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP JSON 轉 CSV 步驟(tb_file_http_j2c)
    /// </summary>
    public class FileHttpJ2CRepository : Repository<tb_file_http_j2c, file_http_j2cViewModel>
    {
        public FileHttpJ2CRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
