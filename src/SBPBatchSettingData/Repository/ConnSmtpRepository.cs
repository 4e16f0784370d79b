/*
 * Points the connection base repository at SMTP connection settings by giving it the fixed type
 * key "006|4", where ConnRepository passes null.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SMTP 連線設定(連線類別 006|4)
    /// </summary>
    public class ConnSmtpRepository : ConnBaseRepository<conn_smtpViewModel>
    {
        public ConnSmtpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, "006|4")
        {
        }
    }
}
