/*
 * One run of a table setting within a job step: table name, import mode and status keys, row
 * count, and start and end times, plus job-level keys.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表執行紀錄；job_log_seq、job_step_id、ssis_job_no 取自步驟執行紀錄
    /// </summary>
    public class table_exec_logViewModel
    {
        public long exec_table_log_seq { get; set; }
        public long? job_step_log_seq { get; set; }
        public long? exec_table_seq { get; set; }
        public string tablename { get; set; }
        public string import_mode_key { get; set; }
        public string exec_status_key { get; set; }
        /// <summary>
        /// row_count, start_time and end_time are nullable, so they default to null when the source
        /// leaves them empty, unlike the non-nullable exec_table_log_seq.
        /// </summary>
        public long? row_count { get; set; }
        public DateTime? start_time { get; set; }
        public DateTime? end_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public long? job_log_seq { get; set; }
        public string job_step_id { get; set; }
        public string ssis_job_no { get; set; }
    }
}
