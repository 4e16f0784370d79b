/*
 * Carries one dependency of a file setting, keyed by exec_file_seq and exec_file_depend_seq and
 * given as a file name and a keyword string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案相依設定(tb_file_depend_set)
    /// </summary>
    public class file_dependViewModel
    {
        public long exec_file_seq { get; set; }
        public long exec_file_depend_seq { get; set; }
        public string depend_filename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string depend_file_keyword { get; set; }
    }
}
