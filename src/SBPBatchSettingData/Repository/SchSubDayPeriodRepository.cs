/*
 * Sub-day periodic schedules: the View override keeps tb_sch rows whose sub-day unit is seconds,
 * minutes or hours.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 每日內週期排程：freq_subday_type 2(秒)、4(分)、8(時)，freq_subday_interval 為間隔
    /// </summary>
    public class SchSubDayPeriodRepository : Repository<tb_sch, sch_subday_periodViewModel>
    {
        public SchSubDayPeriodRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<sch_subday_periodViewModel> View()
        {
            // freq_type is not tested, so any frequency type qualifies; rows with another or a
            // null freq_subday_type are dropped.
            return db.tb_sch.AsNoTracking().Where(s => s.freq_subday_type == 2 || s.freq_subday_type == 4 || s.freq_subday_type == 8).Select(Projection<tb_sch, sch_subday_periodViewModel>());
        }
    }
}
