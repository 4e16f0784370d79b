/*
 * Logs each file handled by an archive step: the archive name, status and function key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 壓縮執行記錄
    /// </summary>
    public class tb_file_zip_exec_log
    {
        /// <summary>
        /// Key (job_step_log_seq, filename): one row per file per step run, so logging the same
        /// file twice in one run conflicts.
        /// </summary>
        [Key, Column(Order = 0)]
        public long job_step_log_seq { get; set; }
        [Key, Column(Order = 1)]
        public string filename { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no file step number.
        /// </summary>
        public long? exec_file_seq { get; set; }
        public string zip_filename { get; set; }
        public string exec_status_key { get; set; }
        public string func_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
