/*
 * Logs an error message for a file step, tagged with job log, job step log and execution log
 * numbers.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案執行錯誤訊息
    /// </summary>
    public class tb_file_err_msg_log
    {
        [Key]
        public long err_msg_seq { get; set; }
        /// <summary>
        /// All three link numbers are non-nullable, so each is stored as 0 when not set.
        /// </summary>
        public long job_log_seq { get; set; }
        public long job_step_log_seq { get; set; }
        public long exec_log_seq { get; set; }
        public string err_msg { get; set; }
        public DateTime? create_time { get; set; }
    }
}
