/*
 * Provides the read view of job schedule execution log entries, pairing each entry with the
 * code-table description of its execution status. Nothing else is overridden.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業排程執行紀錄
    /// </summary>
    public class JobSchExecLogRepository : Repository<tb_job_sch_exec_log, job_sch_exec_logViewModel>
    {
        public JobSchExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<job_sch_exec_logViewModel> View()
        {
            // The left join on exec_status_key keeps log rows whose status has no code entry, with
            // exec_status null. Rows are read untracked.
            return from e in db.Set<tb_job_sch_exec_log>().AsNoTracking()
                   join c in db.tb_code on e.exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new job_sch_exec_logViewModel
                   {
                       job_sch_log_seq = e.job_sch_log_seq,
                       ssis_job_no = e.ssis_job_no,
                       sch_no = e.sch_no,
                       exec_status_key = e.exec_status_key,
                       last_update_time = e.last_update_time,
                       creator = e.creator,
                       create_time = e.create_time,
                       exec_status = c.code_desc
                   };
        }
    }
}
