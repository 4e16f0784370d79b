/*
 * Plain repository for email attachments, mapping tb_email_attach rows to email_attachViewModel
 * through the generic base, with no query or method of its own.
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
    /// 郵件附件
    /// </summary>
    public class EmailAttachRepository : Repository<tb_email_attach, email_attachViewModel>
    {
        public EmailAttachRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
