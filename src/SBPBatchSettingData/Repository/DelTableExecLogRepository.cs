/*
 * Lists the run records of history-table deletions, each with the step run record it belongs to
 * and that step's batch name. View chains two left joins: first the deletion record to the step
 * record by job_step_log_seq, then the step record to tb_job by the step's ssis_job_no.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 刪除資料表執行紀錄，附其步驟執行紀錄與批次名稱
    /// </summary>
    public class DelTableExecLogRepository : Repository<tb_del_table_exec_log, del_table_exec_logViewModel>
    {
        public DelTableExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<del_table_exec_logViewModel> View()
        {
            // Both joins are left joins, so a deletion record stays in the list when its step is
            // missing or the step's job is missing. The nested step model is then built with empty
            // step fields or an empty ssis_job_name. All three sets are read without change
            // tracking.
            return from t in db.Set<tb_del_table_exec_log>().AsNoTracking()
                   join s in db.Set<tb_job_step_exec_log>().AsNoTracking() on t.job_step_log_seq equals s.job_step_log_seq into steps
                   from s in steps.DefaultIfEmpty()
                   join j in db.Set<tb_job>().AsNoTracking() on s.ssis_job_no equals j.ssis_job_no into jobs
                   from j in jobs.DefaultIfEmpty()
                   select new del_table_exec_logViewModel
                   {
                       exec_table_log_seq = t.exec_table_log_seq, job_step_log_seq = t.job_step_log_seq, exec_table_seq = t.exec_table_seq, tablename = t.tablename,
                       exec_status_key = t.exec_status_key, create_time = t.create_time,
                       job_step_exec_logViewModel = new job_step_exec_logViewModel
                       {
                           job_step_log_seq = s.job_step_log_seq, job_log_seq = s.job_log_seq, job_step_id = s.job_step_id, ssis_job_no = s.ssis_job_no, step = s.step,
                           exec_status_key = s.exec_status_key, start_time = s.start_time, end_time = s.end_time, creator = s.creator, create_time = s.create_time,
                           ssis_job_name = j.ssis_job_name
                       }
                   };
        }
    }
}
