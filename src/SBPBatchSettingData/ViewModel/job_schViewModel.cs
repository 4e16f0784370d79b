/*
 * Links a job to a schedule by ssis_job_no and sch_no, with a remote connection id, and carries
 * the job and schedule names alongside the keys.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次作業之排程
    /// </summary>
    public class job_schViewModel
    {
        public string ssis_job_no { get; set; }
        public string sch_no { get; set; }
        public string remote_conn_id { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string ssis_job_name { get; set; }
        public string sch_name { get; set; }
    }
}
