/*
 * Logs a scheduled job run by job and schedule number, with status and last update time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業排程執行紀錄
    /// </summary>
    public class tb_job_sch_exec_log
    {
        /// <summary>
        /// No DatabaseGenerated marker makes this key caller-supplied.
        /// </summary>
        [Key]
        public long job_sch_log_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string sch_no { get; set; }
        public string exec_status_key { get; set; }
        public DateTime? last_update_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
