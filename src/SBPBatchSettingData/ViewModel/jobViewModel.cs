/*
 * One batch job keyed by ssis_job_no, with an is_active flag, retry and delay settings, and its
 * last run status and date.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次作業
    /// </summary>
    public class jobViewModel
    {
        public string ssis_job_no { get; set; }
        public string ssis_job_name { get; set; }
        public string last_exec_status_key { get; set; }
        public DateTime? last_exec_date { get; set; }
        public bool is_active { get; set; }
        /// <summary>
        /// retry_cnt and delay_min are non-nullable ints, so they default to 0 when not supplied.
        /// </summary>
        public int retry_cnt { get; set; }
        public int delay_min { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string last_exec_status { get; set; }
    }
}
