/*
 * Entity logging one send attempt per long send_seq. It records the group, status and email id it
 * was for, the send status key, a message and the send time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 郵件寄送紀錄，send_status_key 為寄送狀態(代碼 048)
    /// </summary>
    public class tb_email_send_log
    {
        [Key]
        public long send_seq { get; set; }
        public string exec_group { get; set; }
        public string exec_status_key { get; set; }
        public string email_id { get; set; }
        public string send_status_key { get; set; }
        public string send_msg { get; set; }
        public DateTime? send_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
