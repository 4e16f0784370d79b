/*
 * Restricts tb_sch to month-last-day schedules by overriding View, so base queries built on View
 * see only those rows.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 每月最後一天排程：freq_type 32(每月相對)、freq_relative_interval 16(最後)
    /// </summary>
    public class SchMonthLastdayTimeRepository : Repository<tb_sch, sch_month_lastdaytimeViewModel>
    {
        public SchMonthLastdayTimeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<sch_month_lastdaytimeViewModel> View()
        {
            // Both conditions are applied on tb_sch before projection; rows are untracked, so
            // edits to the results are not saved by this context.
            return db.tb_sch.AsNoTracking().Where(s => s.freq_type == 32 && s.freq_relative_interval == 16).Select(Projection<tb_sch, sch_month_lastdaytimeViewModel>());
        }
    }
}
