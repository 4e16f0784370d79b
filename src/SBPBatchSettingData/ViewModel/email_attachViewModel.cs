/*
 * Adds attach_exec_group, a second execution group string, to the group, status and email link,
 * with creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 郵件附件
    /// </summary>
    public class email_attachViewModel
    {
        public string exec_group { get; set; }
        public string exec_status_key { get; set; }
        public string email_id { get; set; }
        public string attach_exec_group { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
