/*
 * One log row of a compression run within a job step, holding the file name, the archive name, and
 * status and function keys.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 壓縮執行記錄(tb_file_zip_exec_log)
    /// </summary>
    public class file_zip_exec_logViewModel
    {
        public long job_step_log_seq { get; set; }
        public string filename { get; set; }
        /// <summary>
        /// Nullable, unlike job_step_log_seq, so a log row can exist without a file setting.
        /// </summary>
        public long? exec_file_seq { get; set; }
        public string zip_filename { get; set; }
        public string exec_status_key { get; set; }
        public string func_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
