/*
 * Provides a read view of the SQL statements tied to a job's execution status, labelling each row
 * with the code-table description of its status key. Writes are inherited from the base class.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業結束後依執行狀態執行之 SQL
    /// </summary>
    public class JobProcessedSqlRepository : Repository<tb_job_processed_sql, job_processed_sqlViewModel>
    {
        public JobProcessedSqlRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<job_processed_sqlViewModel> View()
        {
            // The left join on exec_status_key keeps statements whose status has no tb_code row,
            // with exec_status null. Reads are untracked.
            return from e in db.Set<tb_job_processed_sql>().AsNoTracking()
                   join c in db.tb_code on e.exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new job_processed_sqlViewModel
                   {
                       ssis_job_no = e.ssis_job_no,
                       exec_status_key = e.exec_status_key,
                       sql_statement = e.sql_statement,
                       creator = e.creator,
                       create_time = e.create_time,
                       exec_status = c.code_desc
                   };
        }
    }
}
