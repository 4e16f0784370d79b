/*
 * Maps tb_file rows onto file_email_attachViewModel through the generic Repository base. It is one
 * of several repositories in this set that read the tb_file table through a different view model.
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
    /// 檔案作業之郵件附件(tb_file)
    /// </summary>
    public class FileEmailAttachRepository : Repository<tb_file, file_email_attachViewModel>
    {
        public FileEmailAttachRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
