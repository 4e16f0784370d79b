/*
 * Carries one deletion run result per table, linked to its step log through job_step_log_seq and,
 * when filled, through the nested step view model.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 刪除資料表執行紀錄；job_step_exec_logViewModel 為其步驟執行紀錄(含批次代號、名稱)
    /// </summary>
    public class del_table_exec_logViewModel
    {
        public long exec_table_log_seq { get; set; }
        /// <summary>
        /// Both link numbers are nullable, and the nested object stays null unless it is assigned.
        /// </summary>
        public long? job_step_log_seq { get; set; }
        public long? exec_table_seq { get; set; }
        public string tablename { get; set; }
        public string exec_status_key { get; set; }
        public DateTime? create_time { get; set; }
        public job_step_exec_logViewModel job_step_exec_logViewModel { get; set; }
    }
}
