/*
 * Carries two plain strings, text1 and text2, for one file setting keyed by exec_file_seq, with
 * creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案處理項目(tb_file_proc_item)
    /// </summary>
    public class file_proc_itemViewModel
    {
        public long exec_file_seq { get; set; }
        public string text1 { get; set; }
        public string text2 { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
