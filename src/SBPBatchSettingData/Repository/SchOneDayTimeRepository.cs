/*
 * One-time schedules: the View override narrows tb_sch to rows run once and projects them to
 * sch_oneday_timeViewModel.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 單次排程：freq_type 1(執行一次)
    /// </summary>
    public class SchOneDayTimeRepository : Repository<tb_sch, sch_oneday_timeViewModel>
    {
        public SchOneDayTimeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<sch_oneday_timeViewModel> View()
        {
            // Filtering on freq_type happens before the projection, and AsNoTracking keeps the
            // returned rows out of the change tracker.
            return db.tb_sch.AsNoTracking().Where(s => s.freq_type == 1).Select(Projection<tb_sch, sch_oneday_timeViewModel>());
        }
    }
}
