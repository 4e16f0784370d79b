/*
 * Logs one login with client IP, status, user agent, creator and time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 登入紀錄
    /// </summary>
    public class tb_login_log
    {
        [Key]
        public long seq { get; set; }
        public string client_ip { get; set; }
        public string exec_status_key { get; set; }
        public string user_agent { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
