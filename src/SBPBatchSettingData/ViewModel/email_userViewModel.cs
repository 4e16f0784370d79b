/*
 * Carries one email definition by email_id: a description, a remote_conn_id string, the subject,
 * the body, and the to, cc and bcc address strings.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 郵件
    /// </summary>
    public class email_userViewModel
    {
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
