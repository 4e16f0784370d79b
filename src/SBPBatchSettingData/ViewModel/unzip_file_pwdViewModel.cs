/*
 * Holds the unzip password for the file setting keyed by exec_file_seq, plus creator and creation
 * time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 解壓縮檔密碼(tb_unzip_file_pwd)
    /// </summary>
    public class unzip_file_pwdViewModel
    {
        public long exec_file_seq { get; set; }
        public string pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
