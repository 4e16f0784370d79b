/*
 * Manages job loops. It provides a read view labelled with the last execution status, an update
 * that carries stored passwords forward, next-number helpers for loop and execution sequences, and
 * four calls that each set or clear one password. All four password calls route through
 * SetPassword, which loads the row by key, applies one assignment and saves with a formatted
 * message. The view projection leaves out both password columns, so the values only move through
 * those calls.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 批次作業迴圈；壓縮、解壓縮密碼只由 zip_pwd、unzip_pwd 設定與清除，查詢不顯示、更新不異動
    /// </summary>
    public class JobLoopRepository : Repository<tb_job_loop, job_loopViewModel>
    {
        public JobLoopRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<job_loopViewModel> View()
        {
            // The left join on last_exec_status_key keeps loops whose status key is null or
            // unknown, and leaves last_exec_status null for them.
            return from e in db.Set<tb_job_loop>().AsNoTracking()
                   join c in db.tb_code on e.last_exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new job_loopViewModel
                   {
                       loop_seq = e.loop_seq,
                       ssis_job_no = e.ssis_job_no,
                       job01 = e.job01,
                       job02 = e.job02,
                       job03 = e.job03,
                       exec_seq = e.exec_seq,
                       is_active = e.is_active,
                       job_loop_desc = e.job_loop_desc,
                       job_loop_replace_desc = e.job_loop_replace_desc,
                       remote_conn_id = e.remote_conn_id,
                       last_exec_date = e.last_exec_date,
                       last_exec_status_key = e.last_exec_status_key,
                       creator = e.creator,
                       create_time = e.create_time,
                       last_exec_status = c.code_desc
                   };
        }

        /// <summary>
        /// 更新，保留原壓縮、解壓縮密碼
        /// </summary>
        public new job_loopViewModel Update(job_loopViewModel model)
        {
            // Reads the stored row without tracking, so no tracked instance of this key stays in
            // the context ahead of the base Update.
            tb_job_loop current = db.Set<tb_job_loop>().AsNoTracking().SingleOrDefault(e => e.loop_seq == model.loop_seq);
            // When no row matches, the caller's password values pass to the base Update unchanged.
            if (current != null)
            {
                // Copies the stored passwords into the model, so the base Update receives the
                // saved values rather than the caller's.
                model.zip_pwd = current.zip_pwd;
                model.unzip_pwd = current.unzip_pwd;
            }
            base.Update(model);
            // Blanks both passwords on the returned model after the update, so they are never
            // handed back to the caller.
            model.zip_pwd = null;
            model.unzip_pwd = null;
            return model;
        }

        /// <summary>
        /// 下一個迴圈序號(全部迴圈之最大 loop_seq + 1)
        /// </summary>
        public Task<long> Get_max_loop_seq(string ssis_job_no)
        {
            // Takes the largest loop_seq in the whole table and adds 1. For values 3, 7 and 12 the
            // result is 13. The cast to long? makes Max return null on an empty table, which
            // becomes 0 and gives 1. The result is computed synchronously and wrapped in a
            // completed task.
            return Task.FromResult((db.Set<tb_job_loop>().Max(e => (long?)e.loop_seq) ?? 0) + 1);
        }

        /// <summary>
        /// 作業之下一個執行順序(該作業迴圈之最大 exec_seq + 1)
        /// </summary>
        public Task<long> Get_max_exec_seq(string ssis_job_no)
        {
            // Uses the same pattern limited to one job. Existing exec_seq values 1 and 2 give 3,
            // and a job with no loops gives 1.
            return Task.FromResult((db.Set<tb_job_loop>().Where(e => e.ssis_job_no == ssis_job_no).Max(e => (long?)e.exec_seq) ?? 0) + 1);
        }

        public void zip_pwd(job_loopViewModel model)
        {
            // Assigns the caller's zip_pwd to the stored row, and {0} in the message is filled
            // with loop_seq.
            SetPassword(model.loop_seq, e => e.zip_pwd = model.zip_pwd, "設定壓縮密碼{0}");
        }

        public void unzip_pwd(job_loopViewModel model)
        {
            SetPassword(model.loop_seq, e => e.unzip_pwd = model.unzip_pwd, "設定解壓縮密碼{0}");
        }

        public void clear_zip_pwd(job_loopViewModel model)
        {
            // Writes null instead of a model value. Only loop_seq is read from the model.
            SetPassword(model.loop_seq, e => e.zip_pwd = null, "清除壓縮密碼{0}");
        }

        public void clear_unzip_pwd(job_loopViewModel model)
        {
            SetPassword(model.loop_seq, e => e.unzip_pwd = null, "清除解壓縮密碼{0}");
        }

        /// <summary>
        /// Shared by the four password calls. Find returns a tracked entity for the primary key, so
        /// the change made by set is what SaveAsync persists.
        /// </summary>
        private void SetPassword(int loop_seq, System.Action<tb_job_loop> set, string message)
        {
            tb_job_loop entity = db.Set<tb_job_loop>().Find(loop_seq);
            if (entity == null)
            {
                // For a missing row the error state is set and no assignment happens, but
                // execution still reaches the save below.
                DidError = true;
                ErrorMessage = "查無資料";
            }
            else
            {
                set(entity);
            }
            // Blocks until the base SaveAsync finishes. The message is the template with loop_seq
            // substituted, so loop 5 gives the template text ending in 5.
            SaveAsync(string.Format(message, loop_seq)).Wait();
        }
    }
}
