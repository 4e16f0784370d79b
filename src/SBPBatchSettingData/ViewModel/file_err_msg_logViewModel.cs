/*
 * Carries one file error message, with its job, step and execution log numbers as non-nullable
 * longs.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_err_msg_logViewModel
    {
        public long err_msg_seq { get; set; }
        public long job_log_seq { get; set; }
        public long job_step_log_seq { get; set; }
        public long exec_log_seq { get; set; }
        public string err_msg { get; set; }
        public DateTime? create_time { get; set; }
        /// <summary>
        /// 發生錯誤之檔案執行記錄
        /// </summary>
        public file_exec_logViewModel file_exec_logViewModel { get; set; }
    }
}
