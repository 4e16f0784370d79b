/*
 * Monthly schedules: tb_sch rows narrowed by the View override and projected to
 * sch_month_timeViewModel.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 每月排程：freq_type 16，freq_interval 為日
    /// </summary>
    public class SchMonthTimeRepository : Repository<tb_sch, sch_month_timeViewModel>
    {
        public SchMonthTimeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<sch_month_timeViewModel> View()
        {
            // Only freq_type is tested; freq_interval, the day value, is not checked, so any day
            // passes; results are untracked.
            return db.tb_sch.AsNoTracking().Where(s => s.freq_type == 16).Select(Projection<tb_sch, sch_month_timeViewModel>());
        }
    }
}
