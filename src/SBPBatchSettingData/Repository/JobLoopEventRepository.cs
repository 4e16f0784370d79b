/*
 * Serves job-loop trigger events by replacing the base view with one that labels two key columns
 * using code-table descriptions. Only View is overridden, so inserts, updates and deletes keep the
 * base behaviour.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業迴圈之觸發事件；event_type_key、src_path_key 為代碼，說明取自代碼表
    /// </summary>
    public class JobLoopEventRepository : Repository<tb_job_loop_event, job_loop_eventViewModel>
    {
        public JobLoopEventRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<job_loop_eventViewModel> View()
        {
            // Both joins into tb_code are left joins through DefaultIfEmpty, so an event whose key
            // has no code row still appears, with that description null. AsNoTracking keeps the
            // projected rows out of the context's change tracker.
            return from e in db.Set<tb_job_loop_event>().AsNoTracking()
                   join t in db.tb_code on e.event_type_key equals t.code_key into types
                   from t in types.DefaultIfEmpty()
                   join p in db.tb_code on e.src_path_key equals p.code_key into paths
                   from p in paths.DefaultIfEmpty()
                   select new job_loop_eventViewModel
                   {
                       loop_seq = e.loop_seq,
                       ssis_job_no = e.ssis_job_no,
                       job01 = e.job01,
                       job02 = e.job02,
                       job03 = e.job03,
                       event_type_key = e.event_type_key,
                       remote_conn_id = e.remote_conn_id,
                       src_path_key = e.src_path_key,
                       file_keyword = e.file_keyword,
                       creator = e.creator,
                       create_time = e.create_time,
                       event_type = t.code_desc,
                       src_path = p.code_desc
                   };
        }
    }
}
