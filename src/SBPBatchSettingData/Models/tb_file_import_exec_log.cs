/*
 * Records the outcome of importing one file or sheet: status plus total, success and fail counts.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案匯入執行記錄
    /// </summary>
    public class tb_file_import_exec_log
    {
        /// <summary>
        /// Same column name as exec_log_seq in tb_err_data_log and tb_err_data_src.
        /// </summary>
        [Key]
        public long exec_log_seq { get; set; }
        public long job_step_log_seq { get; set; }
        public long exec_file_seq { get; set; }
        public string filename { get; set; }
        public string sheetname { get; set; }
        public string exec_status_key { get; set; }
        /// <summary>
        /// The counts are non-nullable ints, so unset counts are stored as 0.
        /// </summary>
        public int total_cnt { get; set; }
        public int success_cnt { get; set; }
        public int fail_cnt { get; set; }
        public DateTime? create_time { get; set; }
    }
}
