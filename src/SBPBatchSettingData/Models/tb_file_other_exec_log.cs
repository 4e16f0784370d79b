/*
 * Records a non-import file operation for a file step: function key, file name, status and
 * message.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案其他作業執行記錄
    /// </summary>
    public class tb_file_other_exec_log
    {
        [Key]
        public long exec_log_seq { get; set; }
        /// <summary>
        /// Non-nullable link numbers are stored as 0 when not set.
        /// </summary>
        public long job_step_log_seq { get; set; }
        public long exec_file_seq { get; set; }
        public string func_key { get; set; }
        public string filename { get; set; }
        public string exec_status_key { get; set; }
        public string exec_msg { get; set; }
        public DateTime? create_time { get; set; }
    }
}
