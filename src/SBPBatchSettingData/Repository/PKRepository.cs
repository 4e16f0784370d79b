/*
 * Maps tb_pk to pkViewModel through the generic base repository, adding no behaviour of its own.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 主鍵欄位檢查設定
    /// </summary>
    public class PKRepository : Repository<tb_pk, pkViewModel>
    {
        public PKRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
