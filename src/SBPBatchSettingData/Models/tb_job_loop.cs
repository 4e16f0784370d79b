/*
 * Defines one repetition of a batch job: job number, job01 to job03 values, order, active flag,
 * descriptions, remote connection, last run date and status, and archive passwords.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業迴圈(以 job01~job03 參數重複執行作業)
    /// </summary>
    public class tb_job_loop
    {
        /// <summary>
        /// Caller-supplied int key; tb_job_loop_event uses the same key name.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int loop_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        /// <summary>
        /// exec_seq and is_active are non-nullable, so unset values are stored as 0 and false,
        /// leaving a new row inactive unless set.
        /// </summary>
        public int exec_seq { get; set; }
        public bool is_active { get; set; }
        public string job_loop_desc { get; set; }
        public string job_loop_replace_desc { get; set; }
        public string remote_conn_id { get; set; }
        /// <summary>
        /// Nullable last run date and status, so a loop that has never run can leave both empty.
        /// </summary>
        public DateTime? last_exec_date { get; set; }
        public string last_exec_status_key { get; set; }
        public string zip_pwd { get; set; }
        public string unzip_pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
