/*
 * Carries one file_ext string tied to exec_file_seq, with the creator and an optional creation
 * time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 匯入檔案之副檔名設定(tb_file_ext_set)
    /// </summary>
    public class file_import_extensionViewModel
    {
        public long exec_file_seq { get; set; }
        public string file_ext { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
