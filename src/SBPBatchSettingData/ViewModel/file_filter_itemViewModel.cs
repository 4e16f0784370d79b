/*
 * Carries one search_data string tied to exec_file_seq, with a note and creator details.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案篩選項目(tb_file_filter_item)
    /// </summary>
    public class file_filter_itemViewModel
    {
        public long exec_file_seq { get; set; }
        public string search_data { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
