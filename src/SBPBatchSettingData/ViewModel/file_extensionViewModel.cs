/*
 * Carries two nullable flags per exec_file_seq, where null is distinct from false, plus a
 * fail_file_proc_key string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案擴充設定(tb_file_ext_set)
    /// </summary>
    public class file_extensionViewModel
    {
        public long exec_file_seq { get; set; }
        public bool? empty_file_check_flag { get; set; }
        public string fail_file_proc_key { get; set; }
        public bool? is_check { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
