using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次步驟執行記錄
    /// </summary>
    public class tb_job_step_exec_log
    {
        [Key]
        public long job_step_log_seq { get; set; }
        public long job_log_seq { get; set; }
        public string job_step_id { get; set; }
    }
}
