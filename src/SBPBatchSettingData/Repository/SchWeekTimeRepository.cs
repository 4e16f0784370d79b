/*
 * Weekly schedules: the View override keeps tb_sch rows with freq_type 8 and projects them to
 * sch_week_timeViewModel.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 每週排程：freq_type 8，freq_interval 為星期之位元(1 日、2 一、4 二…64 六)
    /// </summary>
    public class SchWeekTimeRepository : Repository<tb_sch, sch_week_timeViewModel>
    {
        public SchWeekTimeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<sch_week_timeViewModel> View()
        {
            // freq_interval is left unfiltered; by the bit list above, a Monday and Wednesday
            // schedule would carry 2 + 8 = 10.
            return db.tb_sch.AsNoTracking().Where(s => s.freq_type == 8).Select(Projection<tb_sch, sch_week_timeViewModel>());
        }
    }
}
