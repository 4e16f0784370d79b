/*
 * Lists table execution logs with their job step and job, and adds a query that narrows them by
 * job run, batch code, step and loop replacement text before paging.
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
    /// 資料表執行紀錄
    /// </summary>
    public class TableExecLogRepository : Repository<tb_table_exec_log, table_exec_logViewModel>
    {
        public TableExecLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<table_exec_logViewModel> View()
        {
            // Left joins keep logs that lack a step or job row; their step and job fields come
            // back null.
            return from t in db.Set<tb_table_exec_log>().AsNoTracking()
                   join s in db.Set<tb_job_step_exec_log>().AsNoTracking() on t.job_step_log_seq equals s.job_step_log_seq into steps
                   from s in steps.DefaultIfEmpty()
                   join j in db.Set<tb_job_exec_log>().AsNoTracking() on s.job_log_seq equals j.job_log_seq into jobs
                   from j in jobs.DefaultIfEmpty()
                   select new table_exec_logViewModel
                   {
                       exec_table_log_seq = t.exec_table_log_seq, job_step_log_seq = t.job_step_log_seq, exec_table_seq = t.exec_table_seq, tablename = t.tablename,
                       import_mode_key = t.import_mode_key, exec_status_key = t.exec_status_key, row_count = t.row_count, start_time = t.start_time, end_time = t.end_time,
                       creator = t.creator, create_time = t.create_time, job_log_seq = s.job_log_seq, job_step_id = s.job_step_id, ssis_job_no = j.ssis_job_no
                   };
        }

        /// <summary>
        /// 依批次執行紀錄篩選：job_log_seq、批次代號、迴圈取代值(job01~job03)、步驟代號
        /// </summary>
        public Task<List<table_exec_logViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<table_exec_logViewModel, bool>> filter, long? job_log_seq, string ssis_job_no, string job_loop_replace_desc, string job_step_id, bool order_type)
        {
            // The caller's filter is applied first; each optional argument below adds an AND only
            // when it has a value, and null or empty means no restriction.
            IQueryable<table_exec_logViewModel> query = View().Where(filter.Expand());
            if (job_log_seq.HasValue)
            {
                // job_log_seq comes from the step log, so logs without a step never match a given
                // value.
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
                // Substring match on any of job01 to job03 of the same job run; Any avoids
                // repeating a log when several columns match. Example: 'A01' matches a job02 of
                // 'XA01Y'.
                query = query.Where(p => db.Set<tb_job_exec_log>().Any(j => j.job_log_seq == p.job_log_seq
                    && (j.job01.Contains(job_loop_replace_desc) || j.job02.Contains(job_loop_replace_desc) || j.job03.Contains(job_loop_replace_desc))));
            }
            // Page size, page number and order go to PageAsync unchanged.
            return PageAsync(query, pageSize, pageNumber, order_type);
        }
    }
}
