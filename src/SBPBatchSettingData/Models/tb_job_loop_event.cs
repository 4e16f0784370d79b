/*
 * Defines an event that triggers a batch job loop: the job and its job01 to job03 values, event
 * type, remote connection, source path key and file keyword.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業迴圈之觸發事件
    /// </summary>
    public class tb_job_loop_event
    {
        /// <summary>
        /// Caller-supplied int key, same name as tb_job_loop's key; one event definition per
        /// loop_seq.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int loop_seq { get; set; }
        public string ssis_job_no { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        public string event_type_key { get; set; }
        public string remote_conn_id { get; set; }
        public string src_path_key { get; set; }
        public string file_keyword { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
