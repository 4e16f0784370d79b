/*
 * Plain repository for email recipients, mapping tb_email_user rows to email_userViewModel through
 * the generic base, with no query or method of its own.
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
    /// 郵件
    /// </summary>
    public class EmailUserRepository : Repository<tb_email_user, email_userViewModel>
    {
        public EmailUserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
