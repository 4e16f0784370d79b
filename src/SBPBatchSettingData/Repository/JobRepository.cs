/*
 * Lists batch jobs labelled with their last execution status description and adds a schedule-aware
 * query. QueryAsync starts from View, applies the caller's filter, optionally narrows the result
 * by membership in one schedule, and hands the query to the base PageAsync.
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
    /// 批次作業；最後執行狀態 last_exec_status_key 為代碼 012
    /// </summary>
    public class JobRepository : Repository<tb_job, jobViewModel>
    {
        public JobRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<jobViewModel> View()
        {
            // The left join keeps jobs whose last_exec_status_key has no code row, with
            // last_exec_status null.
            return from e in db.Set<tb_job>().AsNoTracking()
                   join c in db.tb_code on e.last_exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new jobViewModel
                   {
                       ssis_job_no = e.ssis_job_no,
                       ssis_job_name = e.ssis_job_name,
                       last_exec_status_key = e.last_exec_status_key,
                       last_exec_date = e.last_exec_date,
                       is_active = e.is_active,
                       retry_cnt = e.retry_cnt,
                       delay_min = e.delay_min,
                       creator = e.creator,
                       create_time = e.create_time,
                       last_exec_status = c.code_desc
                   };
        }

        /// <summary>
        /// 作業清單；sch_no 有值時，is_filter 為 true 限該排程之作業，false 限尚未加入該排程之作業
        /// </summary>
        public Task<List<jobViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<jobViewModel, bool>> filter, string sch_no, bool is_filter, bool order_type)
        {
            // LinqKit's Expand inlines invoked sub-expressions in the filter, so the predicate can
            // be translated into the database query.
            IQueryable<jobViewModel> jobs = View().Where(filter.Expand());
            if (!string.IsNullOrEmpty(sch_no))
            {
                // Compares the existence test with is_filter. When is_filter is true, only jobs
                // linked to sch_no in tb_job_sch remain. When it is false, only jobs not linked to
                // that schedule remain.
                jobs = jobs.Where(j => db.tb_job_sch.Any(s => s.sch_no == sch_no && s.ssis_job_no == j.ssis_job_no) == is_filter);
            }
            // An empty or null sch_no skips the schedule test, so the caller's filter alone
            // decides which jobs are paged.
            return PageAsync(jobs, pageSize, pageNumber, order_type);
        }

        public List<jobViewModel> Query(int pageSize, int pageNumber, Expression<Func<jobViewModel, bool>> filter, bool order_type)
        {
            // Blocks on the four-argument QueryAsync overload, not the schedule-aware one above,
            // so no schedule narrowing applies here.
            return QueryAsync(pageSize, pageNumber, filter, order_type).Result;
        }
    }
}
