/*
 * Reads login records, each labelled with the code-table description of its execution status key.
 * Only the view is overridden.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 登入紀錄
    /// </summary>
    public class LoginLogRepository : Repository<tb_login_log, login_logViewModel>
    {
        public LoginLogRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附執行狀態說明(代碼表)
        /// </summary>
        protected override IQueryable<login_logViewModel> View()
        {
            // The left join keeps login records whose exec_status_key has no tb_code row, with
            // exec_status null. Records are read without change tracking.
            return from e in db.Set<tb_login_log>().AsNoTracking()
                   join c in db.tb_code on e.exec_status_key equals c.code_key into cs
                   from c in cs.DefaultIfEmpty()
                   select new login_logViewModel
                   {
                       seq = e.seq,
                       client_ip = e.client_ip,
                       exec_status_key = e.exec_status_key,
                       exec_status = c.code_desc,
                       user_agent = e.user_agent,
                       creator = e.creator,
                       create_time = e.create_time
                   };
        }
    }
}
