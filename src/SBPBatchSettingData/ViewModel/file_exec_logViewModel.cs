/*
 * Carries one file execution result: its log, step and file setting numbers, a func_key, the file
 * and sheet names, a status key and a message.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_exec_logViewModel
    {
        public long exec_log_seq { get; set; }
        public long job_step_log_seq { get; set; }
        public long exec_file_seq { get; set; }
        public string func_key { get; set; }
        public string filename { get; set; }
        public string sheetname { get; set; }
        public string exec_status_key { get; set; }
        public string exec_msg { get; set; }
        public DateTime? create_time { get; set; }
    }
}
