/*
 * Pairs a job and an exec_status_key with the SQL text for that status, and carries the status
 * itself as the string exec_status.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次作業結束後依執行狀態執行之 SQL
    /// </summary>
    public class job_processed_sqlViewModel
    {
        public string ssis_job_no { get; set; }
        public string exec_status_key { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string exec_status { get; set; }
    }
}
