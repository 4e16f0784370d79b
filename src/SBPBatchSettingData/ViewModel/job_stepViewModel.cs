/*
 * One job step: its id, owning ssis_job_no, integer step number, program function number and
 * description, and an is_active flag, with creator and time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次作業步驟
    /// </summary>
    public class job_stepViewModel
    {
        public string job_step_id { get; set; }
        public string ssis_job_no { get; set; }
        public int step { get; set; }
        public string program_func_no { get; set; }
        public string program_func_desc { get; set; }
        public bool is_active { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
