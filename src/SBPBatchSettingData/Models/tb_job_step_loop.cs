/*
 * Defines a repetition of one job step with its own job01 to job03 values, order and active flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業步驟迴圈
    /// </summary>
    public class tb_job_step_loop
    {
        /// <summary>
        /// String key that callers supply, not a number.
        /// </summary>
        [Key]
        public string job_step_loop_id { get; set; }
        public string job_step_id { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        public int exec_seq { get; set; }
        /// <summary>
        /// Non-nullable: an unset is_active means false and an unset exec_seq means 0.
        /// </summary>
        public bool is_active { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
