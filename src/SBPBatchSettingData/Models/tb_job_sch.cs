/*
 * Links a batch job number to a schedule number and remote connection; no property is marked as
 * key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_job_sch
    {
        public string ssis_job_no { get; set; }
        public string sch_no { get; set; }
        public string remote_conn_id { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
