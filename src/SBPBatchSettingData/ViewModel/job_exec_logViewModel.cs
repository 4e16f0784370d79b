/*
 * Log row as plain properties. job_log_seq is the only non-nullable value, while start_time,
 * end_time and create_time are nullable. exec_status_key and exec_status are independent strings
 * that nothing here keeps in step.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次作業執行紀錄
    /// </summary>
    public class job_exec_logViewModel
    {
        public long job_log_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        public string exec_group { get; set; }
        public string exec_status_key { get; set; }
        public DateTime? start_time { get; set; }
        public DateTime? end_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string ssis_job_name { get; set; }
        public string exec_status { get; set; }
        public string job_loop_replace_desc { get; set; }
    }
}
