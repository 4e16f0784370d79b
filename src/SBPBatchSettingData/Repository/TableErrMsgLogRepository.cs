/*
 * Lists table-execution error messages, each joined back to its table run, job step and job so it
 * can be shown with batch context.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表執行之錯誤訊息
    /// </summary>
    public class TableErrMsgLogRepository : Repository<tb_table_err_msg_log, table_err_msg_logViewModel>
    {
        public TableErrMsgLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<table_err_msg_logViewModel> View()
        {
            // Every join is a left join: an error with no table log still appears, and a missing
            // link leaves the later fields null. For example, with no step row, job_log_seq and
            // ssis_job_no are null.
            return from e in db.Set<tb_table_err_msg_log>().AsNoTracking()
                   join t in db.Set<tb_table_exec_log>().AsNoTracking() on e.exec_table_log_seq equals t.exec_table_log_seq into logs
                   from t in logs.DefaultIfEmpty()
                   join s in db.Set<tb_job_step_exec_log>().AsNoTracking() on t.job_step_log_seq equals s.job_step_log_seq into steps
                   from s in steps.DefaultIfEmpty()
                   join j in db.Set<tb_job_exec_log>().AsNoTracking() on s.job_log_seq equals j.job_log_seq into jobs
                   from j in jobs.DefaultIfEmpty()
                   select new table_err_msg_logViewModel
                   {
                       // job_log_seq comes from the step log and job_step_log_seq from the table
                       // log. The nested object repeats the field list of
                       // TableExecLogRepository.View, so changes there belong here too.
                       err_msg_seq = e.err_msg_seq, exec_table_log_seq = e.exec_table_log_seq, err_msg = e.err_msg, creator = e.creator, create_time = e.create_time,
                       job_log_seq = s.job_log_seq, job_step_log_seq = t.job_step_log_seq,
                       table_exec_logViewModel = new table_exec_logViewModel
                       {
                           exec_table_log_seq = t.exec_table_log_seq, job_step_log_seq = t.job_step_log_seq, exec_table_seq = t.exec_table_seq, tablename = t.tablename,
                           import_mode_key = t.import_mode_key, exec_status_key = t.exec_status_key, row_count = t.row_count, start_time = t.start_time, end_time = t.end_time,
                           creator = t.creator, create_time = t.create_time, job_log_seq = s.job_log_seq, job_step_id = s.job_step_id, ssis_job_no = j.ssis_job_no
                       }
                   };
        }
    }
}
