/*
 * Binds tb_file_http_h2c rows to file_http_h2cViewModel through the generic Repository base,
 * adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 網頁轉 CSV 步驟(tb_file_http_h2c)
    /// </summary>
    public class FileHttpH2CRepository : Repository<tb_file_http_h2c, file_http_h2cViewModel>
    {
        public FileHttpH2CRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
