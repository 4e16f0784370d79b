/*
 * Points the connection base repository at SBP connection settings by giving it the fixed type key
 * "006|5", where ConnRepository passes null.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// SBP 連線設定(連線類別 006|5)
    /// </summary>
    public class ConnSbpRepository : ConnBaseRepository<conn_sbpViewModel>
    {
        public ConnSbpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, "006|5")
        {
        }
    }
}
