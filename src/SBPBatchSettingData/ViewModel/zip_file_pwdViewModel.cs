/*
 * Holds the password for the zip setting keyed by int zip_seq, plus creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 壓縮檔密碼(tb_zip_file_pwd)
    /// </summary>
    public class zip_file_pwdViewModel
    {
        public int zip_seq { get; set; }
        public string pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
