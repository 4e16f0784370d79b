/*
 * Lists schedules from tb_sch as schViewModel pages, optionally limited to the schedules linked to
 * one batch job through tb_job_sch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class SchDayTimeRepository : Repository<tb_sch, sch_day_timeViewModel>
    {
        public SchDayTimeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 排程清單，ssis_job_no 有值時限該批次之排程
        /// </summary>
        public Task<List<schViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<schViewModel, bool>> filter, string ssis_job_no, bool order_type)
        {
            IQueryable<tb_sch> sch = db.tb_sch.AsNoTracking();
            if (!string.IsNullOrEmpty(ssis_job_no))
            {
                // Any becomes a correlated existence test, so a schedule linked to the job several
                // times still appears only once.
                sch = sch.Where(s => db.tb_job_sch.Any(j => j.ssis_job_no == ssis_job_no && j.sch_no == s.sch_no));
            }
            // The filter applies to the projected schViewModel, not to tb_sch; Expand inlines any
            // LinqKit sub-expressions so the provider can translate them.
            return PageAsync(sch.Select(Projection<tb_sch, schViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
