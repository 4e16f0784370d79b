/*
 * Carries a proc_type string and a note for one file setting keyed by exec_file_seq, with creator
 * details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案處理(tb_file_proc)
    /// </summary>
    public class file_procViewModel
    {
        public long exec_file_seq { get; set; }
        public string proc_type { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
