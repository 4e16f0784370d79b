/*
 * Carries one connection record addressed by remote_conn_id: provider, connection string, user
 * name, password and an encryption method key, with creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// SMTP 連線設定
    /// </summary>
    public class conn_smtpViewModel
    {
        public string remote_conn_id { get; set; }
        public string conn_type_key { get; set; }
        public string db_provider { get; set; }
        public string conn_string { get; set; }
        public string user_name { get; set; }
        public string password { get; set; }
        public string encrypt_method_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
