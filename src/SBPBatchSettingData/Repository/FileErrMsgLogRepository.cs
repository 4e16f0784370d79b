/*
 * Lists file execution error messages, each paired with the file execution log row it belongs to,
 * by overriding the base View query.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案執行錯誤訊息，附其檔案執行記錄
    /// </summary>
    public class FileErrMsgLogRepository : Repository<tb_file_err_msg_log, file_err_msg_logViewModel>
    {
        public FileErrMsgLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<file_err_msg_logViewModel> View()
        {
            // This is an inner join on exec_log_seq, so an error message whose exec_log_seq has no
            // tb_file_exec_log row is left out of the view entirely. Reads use AsNoTracking
            // because the rows are only projected.
            return from e in db.Set<tb_file_err_msg_log>().AsNoTracking()
                   join l in db.Set<tb_file_exec_log>().AsNoTracking() on e.exec_log_seq equals l.exec_log_seq
                   select new file_err_msg_logViewModel
                   {
                       // The message's own columns are copied first. The nested
                       // file_exec_logViewModel below is filled from the joined log row in the
                       // same query, so callers get the log details without a second round trip.
                       err_msg_seq = e.err_msg_seq,
                       job_log_seq = e.job_log_seq,
                       job_step_log_seq = e.job_step_log_seq,
                       exec_log_seq = e.exec_log_seq,
                       err_msg = e.err_msg,
                       create_time = e.create_time,
                       file_exec_logViewModel = new file_exec_logViewModel
                       {
                           exec_log_seq = l.exec_log_seq,
                           job_step_log_seq = l.job_step_log_seq,
                           exec_file_seq = l.exec_file_seq,
                           func_key = l.func_key,
                           filename = l.filename,
                           sheetname = l.sheetname,
                           exec_status_key = l.exec_status_key,
                           exec_msg = l.exec_msg,
                           create_time = l.create_time
                       }
                   };
        }
    }
}
