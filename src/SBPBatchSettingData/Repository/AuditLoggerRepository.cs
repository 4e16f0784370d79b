/*
 * Repository over tb_audit_logger that returns audit_loggerViewModel rows. Its View override
 * replaces the base query with one that left-joins each untracked log row to tb_code. The result
 * keeps the stored audit_action_key and also carries that code's code_desc as audit_action.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料異動紀錄
    /// </summary>
    public class AuditLoggerRepository : Repository<tb_audit_logger, audit_loggerViewModel>
    {
        public AuditLoggerRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附異動動作說明(代碼表)
        /// </summary>
        protected override IQueryable<audit_loggerViewModel> View()
        {
            // The into/DefaultIfEmpty pair makes this a left join. A log row whose
            // audit_action_key has no tb_code match is still returned, with audit_action null.
            return from e in db.Set<tb_audit_logger>().AsNoTracking()
                   join c in db.tb_code on e.audit_action_key equals c.code_key into cs
                   from c in cs.DefaultIfEmpty()
                   select new audit_loggerViewModel
                   {
                       seq = e.seq,
                       schemaname = e.schemaname,
                       tablename = e.tablename,
                       columnname = e.columnname,
                       keyvalue = e.keyvalue,
                       oldvalue = e.oldvalue,
                       newvalue = e.newvalue,
                       audit_action_key = e.audit_action_key,
                       audit_action = c.code_desc,
                       creator = e.creator,
                       create_time = e.create_time
                   };
        }
    }
}
