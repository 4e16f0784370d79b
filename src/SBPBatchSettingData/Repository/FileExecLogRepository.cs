/*
 * Pages file execution log rows. When any job-level criterion is given, it narrows them through
 * the job step log and job log tables, then applies the caller's view-model filter.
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
    /// <summary>
    /// 檔案執行記錄
    /// </summary>
    public class FileExecLogRepository : Repository<tb_file_exec_log, file_exec_logViewModel>
    {
        public FileExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 檔案執行記錄，另可限定批次執行(job_log_seq)、批次代號、迴圈替代說明、步驟代號
        /// </summary>
        public Task<List<file_exec_logViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<file_exec_logViewModel, bool>> filter,
            long? job_log_seq, string ssis_job_no, string job_loop_replace_desc, string job_step_id, bool order_type)
        {
            // The three queries are only composed and never enumerated here, so the narrowed steps
            // and jobs become subqueries inside the single SQL statement that PageAsync runs.
            IQueryable<tb_file_exec_log> logs = db.Set<tb_file_exec_log>().AsNoTracking();
            IQueryable<tb_job_step_exec_log> steps = db.Set<tb_job_step_exec_log>();
            IQueryable<tb_job_exec_log> jobs = db.Set<tb_job_exec_log>();
            if (job_log_seq != null)
            {
                steps = steps.Where(s => s.job_log_seq == job_log_seq);
            }
            if (!string.IsNullOrEmpty(job_step_id))
            {
                steps = steps.Where(s => s.job_step_id == job_step_id);
            }
            if (!string.IsNullOrEmpty(ssis_job_no))
            {
                jobs = jobs.Where(j => j.ssis_job_no == ssis_job_no);
            }
            if (!string.IsNullOrEmpty(job_loop_replace_desc))
            {
                // Contains becomes a substring match, so the value "abc" keeps a job whose
                // job_loop_replace_desc is "xabcx".
                jobs = jobs.Where(j => j.job_loop_replace_desc.Contains(job_loop_replace_desc));
            }
            // Job filters reach the logs only through steps: a step survives when some filtered
            // job shares its job_log_seq. For example, ssis_job_no "J1" alone narrows jobs, then
            // steps, then logs.
            if (!string.IsNullOrEmpty(ssis_job_no) || !string.IsNullOrEmpty(job_loop_replace_desc))
            {
                steps = steps.Where(s => jobs.Any(j => j.job_log_seq == s.job_log_seq));
            }
            // When no criterion is set, this step is skipped. That keeps logs that have no
            // matching step row, which an unconditional Any would have dropped.
            if (job_log_seq != null || !string.IsNullOrEmpty(job_step_id) || !string.IsNullOrEmpty(ssis_job_no) || !string.IsNullOrEmpty(job_loop_replace_desc))
            {
                logs = logs.Where(l => steps.Any(s => s.job_step_log_seq == l.job_step_log_seq));
            }
            // Projection maps each entity to the view model before filtering, because the caller's
            // predicate is written against file_exec_logViewModel. LinqKit's Expand inlines
            // invoked sub-expressions so the predicate can be translated. pageSize, pageNumber and
            // order_type pass straight to PageAsync.
            return PageAsync(logs.Select(Projection<tb_file_exec_log, file_exec_logViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
