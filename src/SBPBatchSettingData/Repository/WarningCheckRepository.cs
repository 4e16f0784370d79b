/*
 * Gives tb_warning_check rows the generic Repository behaviour with warning_checkViewModel as the
 * view type, adding nothing beyond a pass-through constructor.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表欄位之警示檢查
    /// </summary>
    public class WarningCheckRepository : Repository<tb_warning_check, warning_checkViewModel>
    {
        public WarningCheckRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
