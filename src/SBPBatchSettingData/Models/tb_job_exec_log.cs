using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次執行記錄
    /// </summary>
    public class tb_job_exec_log
    {
        [Key]
        public long job_log_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string job_loop_replace_desc { get; set; }
    }
}
