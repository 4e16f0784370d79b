/*
 * Holds one file name to extract and a file path for the file setting keyed by exec_file_seq, with
 * creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 解壓縮指定檔案設定(tb_file_unzip_set)
    /// </summary>
    public class file_unzip_spcViewModel
    {
        public long exec_file_seq { get; set; }
        public string unzip_filename { get; set; }
        public string file_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
