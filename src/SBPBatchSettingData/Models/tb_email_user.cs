/*
 * Entity defining one email by email_id: its description, subject, body and To, Cc and Bcc address
 * strings, sent through the tb_conn connection that remote_conn_id names.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 郵件：主旨、內容、收件者，經 SMTP 連線(remote_conn_id)寄送
    /// </summary>
    public class tb_email_user
    {
        [Key]
        public string email_id { get; set; }
        public string email_desc { get; set; }
        public string remote_conn_id { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public string toaddress { get; set; }
        public string ccaddress { get; set; }
        public string bccaddress { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
