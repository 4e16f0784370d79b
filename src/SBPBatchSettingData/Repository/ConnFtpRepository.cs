/*
 * Connection repository fixed to conn_type_key "006|2". It reads and saves only those tb_conn
 * rows, as conn_ftpViewModel, with ConnBaseRepository's password encryption on save.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 連線設定(連線類別 006|2)
    /// </summary>
    public class ConnFtpRepository : ConnBaseRepository<conn_ftpViewModel>
    {
        public ConnFtpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, "006|2")
        {
        }
    }
}
