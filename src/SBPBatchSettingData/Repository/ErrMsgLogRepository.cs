/*
 * Lists batch step error messages and searches them by batch run. View adds to each error its step
 * run's job_log_seq and job_step_id and the batch number from the batch run log. QueryAsync starts
 * from View, applies the caller's filter and any optional criteria, then pages the result.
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
    /// 批次步驟之錯誤訊息
    /// </summary>
    public class ErrMsgLogRepository : Repository<tb_err_msg_log, err_msg_logViewModel>
    {
        public ErrMsgLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<err_msg_logViewModel> View()
        {
            // Both joins are left joins, so an error whose step or batch run log is missing still
            // appears, with those fields empty. Note that ssis_job_no comes from tb_job_exec_log,
            // not from the step record.
            return from e in db.Set<tb_err_msg_log>().AsNoTracking()
                   join s in db.Set<tb_job_step_exec_log>().AsNoTracking() on e.job_step_log_seq equals s.job_step_log_seq into steps
                   from s in steps.DefaultIfEmpty()
                   join j in db.Set<tb_job_exec_log>().AsNoTracking() on s.job_log_seq equals j.job_log_seq into jobs
                   from j in jobs.DefaultIfEmpty()
                   select new err_msg_logViewModel
                   {
                       err_msg_seq = e.err_msg_seq, job_step_log_seq = e.job_step_log_seq, err_msg = e.err_msg, creator = e.creator, create_time = e.create_time,
                       job_log_seq = s.job_log_seq, job_step_id = s.job_step_id, ssis_job_no = j.ssis_job_no
                   };
        }

        /// <summary>
        /// 依批次執行紀錄篩選：job_log_seq、批次代號、迴圈取代值(job01~job03)、步驟代號
        /// </summary>
        public Task<List<err_msg_logViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<err_msg_logViewModel, bool>> filter, long? job_log_seq, string ssis_job_no, string job_loop_replace_desc, string job_step_id, bool order_type)
        {
            // Expand inlines any nested expression calls in filter so that the whole predicate can
            // be turned into SQL.
            IQueryable<err_msg_logViewModel> query = View().Where(filter.Expand());
            // Each criterion that is supplied narrows the query further; null or empty ones are
            // skipped.
            if (job_log_seq.HasValue)
            {
                query = query.Where(p => p.job_log_seq == job_log_seq);
            }
            if (!string.IsNullOrEmpty(ssis_job_no))
            {
                query = query.Where(p => p.ssis_job_no == ssis_job_no);
            }
            if (!string.IsNullOrEmpty(job_step_id))
            {
                query = query.Where(p => p.job_step_id == job_step_id);
            }
            if (!string.IsNullOrEmpty(job_loop_replace_desc))
            {
                // A row matches when job01, job02 or job03 of the same batch run contains the
                // text. For example, "A01" matches a run whose job02 is "XA01Y". This check runs
                // as a correlated subquery.
                query = query.Where(p => db.Set<tb_job_exec_log>().Any(j => j.job_log_seq == p.job_log_seq
                    && (j.job01.Contains(job_loop_replace_desc) || j.job02.Contains(job_loop_replace_desc) || j.job03.Contains(job_loop_replace_desc))));
            }
            return PageAsync(query, pageSize, pageNumber, order_type);
        }
    }
}
