/*
 * Carries one path of a file setting, told apart by file_path_type_key and file_path_key, with
 * file_path_type as a second string beside the type key.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案作業之路徑，file_path_type 為代碼說明
    /// </summary>
    public class file_pathViewModel
    {
        public long exec_file_seq { get; set; }
        public string file_path_type_key { get; set; }
        public string file_path_key { get; set; }
        public string file_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string file_path_type { get; set; }
    }
}
