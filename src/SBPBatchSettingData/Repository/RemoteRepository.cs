/*
 * Handles tb_ftp_remote rows, the remote connection settings for file jobs, as ftp_remoteViewModel
 * through the base repository's default same-name projection. Paging, lookup, insert, update,
 * delete and audited save are all inherited without overrides.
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
    /// 檔案作業之遠端連線
    /// </summary>
    public class RemoteRepository : Repository<tb_ftp_remote, ftp_remoteViewModel>
    {
        public RemoteRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
