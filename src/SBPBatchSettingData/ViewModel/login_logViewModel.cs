/*
 * One login record with a sequence number, client IP, user agent and status key, plus the status
 * as text and creation data.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class login_logViewModel
    {
        public long seq { get; set; }
        public string client_ip { get; set; }
        public string exec_status_key { get; set; }
        public string user_agent { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string exec_status { get; set; }
    }
}
