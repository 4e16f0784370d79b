/*
 * Carries one error message row keyed by a long err_msg_seq; job_step_log_seq and job_log_seq are
 * both nullable, so either link may be missing.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 批次步驟之錯誤訊息；job_log_seq、job_step_id、ssis_job_no 取自步驟執行紀錄
    /// </summary>
    public class err_msg_logViewModel
    {
        public long err_msg_seq { get; set; }
        public long? job_step_log_seq { get; set; }
        public string err_msg { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public long? job_log_seq { get; set; }
        public string job_step_id { get; set; }
        public string ssis_job_no { get; set; }
    }
}
