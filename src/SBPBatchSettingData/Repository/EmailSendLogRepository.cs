/*
 * Lists the email send log, adding to each tb_email_send_log row the description of its send
 * status from tb_code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 郵件寄送紀錄，附寄送狀態說明
    /// </summary>
    public class EmailSendLogRepository : Repository<tb_email_send_log, email_send_logViewModel>
    {
        public EmailSendLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<email_send_logViewModel> View()
        {
            // Only send_status_key is joined to tb_code, so exec_status_key stays a raw key with
            // no description. The left join keeps a log row whose send status has no code row, and
            // its send_status is then empty.
            return from e in db.Set<tb_email_send_log>().AsNoTracking()
                   join c in db.tb_code on e.send_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new email_send_logViewModel
                   {
                       send_seq = e.send_seq,
                       exec_group = e.exec_group,
                       exec_status_key = e.exec_status_key,
                       email_id = e.email_id,
                       send_status_key = e.send_status_key,
                       send_msg = e.send_msg,
                       send_time = e.send_time,
                       creator = e.creator,
                       create_time = e.create_time,
                       send_status = c.code_desc
                   };
        }
    }
}
