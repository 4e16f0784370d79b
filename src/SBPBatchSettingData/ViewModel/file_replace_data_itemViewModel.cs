/*
 * Holds one search-and-replace text pair for the file setting keyed by exec_file_seq, plus who
 * created it and when.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案資料取代項目(tb_file_replace_data_item)
    /// </summary>
    public class file_replace_data_itemViewModel
    {
        public long exec_file_seq { get; set; }
        public string search_data { get; set; }
        public string replace_data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
