/*
 * Carries one import run for a file or sheet: log, step and file setting numbers, a status key,
 * and total, success and fail counts as non-nullable ints.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class file_import_exec_logViewModel
    {
        public long exec_log_seq { get; set; }
        public long job_step_log_seq { get; set; }
        public long exec_file_seq { get; set; }
        public string filename { get; set; }
        public string sheetname { get; set; }
        public string exec_status_key { get; set; }
        public int total_cnt { get; set; }
        public int success_cnt { get; set; }
        public int fail_cnt { get; set; }
        public DateTime? create_time { get; set; }
    }
}
