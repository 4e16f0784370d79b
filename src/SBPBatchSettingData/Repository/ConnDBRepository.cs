/*
 * Connection repository fixed to conn_type_key "006|1". It reads and saves only those tb_conn
 * rows, as conn_DBViewModel, with ConnBaseRepository's password encryption on save.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料庫連線設定(連線類別 006|1)
    /// </summary>
    public class ConnDBRepository : ConnBaseRepository<conn_DBViewModel>
    {
        public ConnDBRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, "006|1")
        {
        }
    }
}
