using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 連線設定(連線類別 006|3)；LINE Notify 為連往 notify-api.line.me 之 HTTP 連線，密碼為其存取權杖
    /// </summary>
    public class ConnHttpRepository : ConnBaseRepository<conn_httpViewModel>
    {
        public ConnHttpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, "006|3")
        {
        }

        public const string LineNotifyUrl = "https://notify-api.line.me/api/notify";

        /// <summary>
        /// 新增 LINE Notify 連線：HTTP 類別，未給連線字串時為 LINE Notify 網址
        /// </summary>
        public conn_httpViewModel LineInsert(conn_httpViewModel entity)
        {
            entity.conn_type_key = conn_type_key;
            entity.conn_string = string.IsNullOrEmpty(entity.conn_string) ? LineNotifyUrl : entity.conn_string;
            return Insert(entity);
        }

        /// <summary>
        /// 更新 LINE Notify 連線，規則同 LineInsert
        /// </summary>
        public conn_httpViewModel LineUpdate(conn_httpViewModel entity)
        {
            entity.conn_type_key = conn_type_key;
            entity.conn_string = string.IsNullOrEmpty(entity.conn_string) ? LineNotifyUrl : entity.conn_string;
            return Update(entity);
        }
    }
}
