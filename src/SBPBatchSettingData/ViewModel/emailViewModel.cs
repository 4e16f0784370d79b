/*
 * Carries a link from an execution group and status key to an email_id, with exec_status alongside
 * the key.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次群組執行狀態郵件，exec_status 為代碼說明
    /// </summary>
    public class emailViewModel
    {
        public string exec_group { get; set; }
        public string exec_status_key { get; set; }
        public string email_id { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string exec_status { get; set; }
    }
}
