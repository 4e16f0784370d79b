/*
 * Lists the status emails set up for each execution group, adding to every tb_email row the
 * description of its run status from tb_code.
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
    /// 批次群組執行狀態郵件，附執行狀態說明
    /// </summary>
    public class EmailRepository : Repository<tb_email, emailViewModel>
    {
        public EmailRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<emailViewModel> View()
        {
            // The left join keeps an email whose exec_status_key has no code row; its exec_status
            // is then empty. Rows are read without change tracking, and the other columns are
            // copied as they are.
            return from e in db.Set<tb_email>().AsNoTracking()
                   join c in db.tb_code on e.exec_status_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new emailViewModel
                   {
                       exec_group = e.exec_group,
                       exec_status_key = e.exec_status_key,
                       email_id = e.email_id,
                       creator = e.creator,
                       create_time = e.create_time,
                       exec_status = c.code_desc
                   };
        }
    }
}
