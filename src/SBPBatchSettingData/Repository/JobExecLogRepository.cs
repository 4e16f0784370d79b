/*
 * Repository for batch job execution log rows. Its view joins each log to its job and to the code
 * table, so the job name and the status text appear beside the raw keys. A second constructor
 * passes no user name and fixes the repository name and action. The last-failure lookup reads the
 * log table directly rather than through the view, and it returns only the largest failed
 * job_log_seq for one job.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業執行紀錄；執行狀態 exec_status_key 為代碼 012(R 執行中、S 成功、F 失敗)
    /// </summary>
    public class JobExecLogRepository : Repository<tb_job_exec_log, job_exec_logViewModel>
    {
        /// <summary>
        /// Forwards all of its arguments to the base unchanged.
        /// </summary>
        public JobExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        public JobExecLogRepository(CommSBPEntities db)
            : base(db, null, "JobExecLog", "get_last_fail_job_log_seqAsync")
        {
        }

        protected override IQueryable<job_exec_logViewModel> View()
        {
            // Both joins are left joins through DefaultIfEmpty, so a log whose job or status code
            // has no match still appears, with ssis_job_name or exec_status null.
            return from e in db.Set<tb_job_exec_log>().AsNoTracking()
                   join j in db.Set<tb_job>() on e.ssis_job_no equals j.ssis_job_no into jobs
                   from j in jobs.DefaultIfEmpty()
                   join c in db.tb_code on e.exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new job_exec_logViewModel
                   {
                       job_log_seq = e.job_log_seq,
                       ssis_job_no = e.ssis_job_no,
                       job01 = e.job01,
                       job02 = e.job02,
                       job03 = e.job03,
                       exec_group = e.exec_group,
                       exec_status_key = e.exec_status_key,
                       start_time = e.start_time,
                       end_time = e.end_time,
                       creator = e.creator,
                       create_time = e.create_time,
                       ssis_job_name = j.ssis_job_name,
                       exec_status = c.code_desc,
                       job_loop_replace_desc = e.job_loop_replace_desc
                   };
        }

        /// <summary>
        /// 批次作業最後一次失敗執行之 job_log_seq，無則 null
        /// </summary>
        public Task<long?> get_last_fail_job_log_seqAsync(string ssis_job_no)
        {
            // Filters by job and the literal status key 012|F, and casting to long? makes Max
            // return null when the job has no failed run; for example, failures 7 and 12 give 12.
            // The query runs synchronously before the task returns.
            return Task.FromResult(db.Set<tb_job_exec_log>().AsNoTracking()
                .Where(e => e.ssis_job_no == ssis_job_no && e.exec_status_key == "012|F")
                .Max(e => (long?)e.job_log_seq));
        }
    }
}
