/*
 * Plain repository for the bad rows kept from data imports, mapping tb_err_data_log rows to
 * err_data_logViewModel through the generic base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料匯入之錯誤資料
    /// </summary>
    public class ErrDataLogRepository : Repository<tb_err_data_log, err_data_logViewModel>
    {
        public ErrDataLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
