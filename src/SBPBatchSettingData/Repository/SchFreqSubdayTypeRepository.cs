/*
 * Sub-day frequency unit entries from tb_sch_freq_subday_type, mapped to
 * sch_freq_subday_typeViewModel; every operation comes from the generic Repository base.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 排程每日內頻率單位
    /// </summary>
    public class SchFreqSubdayTypeRepository : Repository<tb_sch_freq_subday_type, sch_freq_subday_typeViewModel>
    {
        public SchFreqSubdayTypeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
