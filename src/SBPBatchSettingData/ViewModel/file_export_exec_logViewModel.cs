/*
 * Carries one export run result keyed by step log and file setting numbers, with the file name,
 * status key and message.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案匯出執行紀錄
    /// </summary>
    public class file_export_exec_logViewModel
    {
        public long job_step_log_seq { get; set; }
        public long exec_file_seq { get; set; }
        public string filename { get; set; }
        public string exec_status_key { get; set; }
        public string exec_message { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
