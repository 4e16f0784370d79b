/*
 * Handles tb_table_set rows, the stored-procedure run settings, as spViewModel through the base
 * repository's default same-name projection. All query and write behavior is inherited unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 預存程序執行設定
    /// </summary>
    public class SPRepository : Repository<tb_table_set, spViewModel>
    {
        public SPRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
