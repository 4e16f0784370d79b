/*
 * One error message tied to a table execution log row by exec_table_log_seq, which can also be
 * carried nested.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表執行之錯誤訊息；job_log_seq、job_step_log_seq 取自資料表執行紀錄
    /// </summary>
    public class table_err_msg_logViewModel
    {
        public long err_msg_seq { get; set; }
        public long? exec_table_log_seq { get; set; }
        public string err_msg { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        /// <summary>
        /// Both nullable, so they remain null when nothing supplies them.
        /// </summary>
        public long? job_log_seq { get; set; }
        public long? job_step_log_seq { get; set; }
        public table_exec_logViewModel table_exec_logViewModel { get; set; }
    }
}
