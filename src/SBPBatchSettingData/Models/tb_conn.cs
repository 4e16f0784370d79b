/*
 * Entity for one remote connection, holding its provider, connection string and credentials.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 遠端連線設定：conn_type_key 為連線類別(代碼 006)，password 依 encrypt_method_key(代碼 046)加密保存
    /// </summary>
    public class tb_conn
    {
        /// <summary>
        /// Other entities refer to a connection by this id; for example,
        /// tb_email_user.remote_conn_id does.
        /// </summary>
        [Key]
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string db_provider { get; set; }
        public string conn_string { get; set; }
        public string user_name { get; set; }
        public string password { get; set; }
        /// <summary>
        /// Decides how password must be read back, so the two must change together.
        /// </summary>
        public string encrypt_method_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
