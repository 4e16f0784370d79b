/*
 * Links jobs to schedules. The view adds the job name and the schedule name to each link row. A
 * batch Insert passes each link to the inherited single-row Insert in turn.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業之排程，顯示作業名稱、排程名稱
    /// </summary>
    public class JobSchRepository : Repository<tb_job_sch, job_schViewModel>
    {
        public JobSchRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<job_schViewModel> View()
        {
            // Left joins to tb_job and tb_sch keep a link row even when its job or schedule is
            // absent. In that case ssis_job_name or sch_name comes out null.
            return from e in db.tb_job_sch.AsNoTracking()
                   join j in db.Set<tb_job>() on e.ssis_job_no equals j.ssis_job_no into jobs
                   from j in jobs.DefaultIfEmpty()
                   join s in db.tb_sch on e.sch_no equals s.sch_no into schs
                   from s in schs.DefaultIfEmpty()
                   select new job_schViewModel
                   {
                       ssis_job_no = e.ssis_job_no,
                       sch_no = e.sch_no,
                       remote_conn_id = e.remote_conn_id,
                       creator = e.creator,
                       create_time = e.create_time,
                       ssis_job_name = j.ssis_job_name,
                       sch_name = s.sch_name
                   };
        }

        /// <summary>
        /// 一次加入多筆作業排程
        /// </summary>
        public void Insert(IEnumerable<job_schViewModel> models)
        {
            // Models are inserted one at a time in enumeration order, and an empty sequence
            // inserts nothing.
            foreach (job_schViewModel model in models)
            {
                Insert(model);
            }
        }
    }
}
