/*
 * Carries one export setting per exec_file_seq; func_no is a nullable int, and exec_group,
 * filename and tablename are plain strings alongside a note.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案匯出設定(全部)
    /// </summary>
    public class file_export_allViewModel
    {
        public long exec_file_seq { get; set; }
        public int? func_no { get; set; }
        public string exec_group { get; set; }
        public string filename { get; set; }
        public string tablename { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
