/*
 * Holds the SQL to run after a batch job ends, chosen by job number and final status.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次作業結束後依執行狀態執行之 SQL
    /// </summary>
    public class tb_job_processed_sql
    {
        /// <summary>
        /// Key (ssis_job_no, exec_status_key): at most one statement per job per status.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string ssis_job_no { get; set; }
        [Key]
        [Column(Order = 1)]
        public string exec_status_key { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
