/*
 * Plain repository for duplicate primary key handling settings, mapping tb_dup_pk to
 * dup_pkViewModel through the generic base alone.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 重複主鍵處理
    /// </summary>
    public class DupPKRepository : Repository<tb_dup_pk, dup_pkViewModel>
    {
        public DupPKRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
