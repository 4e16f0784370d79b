/*
 * Carries one send attempt: a long send_seq, the group, status key and email it belongs to, a send
 * status key, a message string, and an optional send time separate from create_time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 郵件寄送紀錄，send_status 為代碼說明
    /// </summary>
    public class email_send_logViewModel
    {
        public long send_seq { get; set; }
        public string exec_group { get; set; }
        public string exec_status_key { get; set; }
        public string email_id { get; set; }
        public string send_status_key { get; set; }
        public string send_msg { get; set; }
        public DateTime? send_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string send_status { get; set; }
    }
}
