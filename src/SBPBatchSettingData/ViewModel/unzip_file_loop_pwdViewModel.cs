/*
 * One password entry of an unzip loop, keyed by int file_loop_seq and optionally tied to a file
 * setting, with three job and three lc string fields.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 解壓縮檔迴圈密碼(tb_unzip_file_loop_pwd)
    /// </summary>
    public class unzip_file_loop_pwdViewModel
    {
        public int file_loop_seq { get; set; }
        /// <summary>
        /// Nullable, so an entry need not belong to a file setting.
        /// </summary>
        public long? exec_file_seq { get; set; }
        public string job01 { get; set; }
        public string job02 { get; set; }
        public string job03 { get; set; }
        public string lc01 { get; set; }
        public string lc02 { get; set; }
        public string lc03 { get; set; }
        public string pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
