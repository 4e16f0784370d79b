/*
 * Entity for one looped zip-file password row, keyed by file_loop_seq, optionally linked to a
 * zip_seq and carrying job01 to job03, lc01 to lc03, pwd and a creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 壓縮檔迴圈密碼
    /// </summary>
    public class tb_zip_file_loop_pwd
    {
        [Key]
        public int file_loop_seq { get; set; }
        /// <summary>
        /// Nullable, so a row may have no zip_seq.
        /// </summary>
        public int? zip_seq { get; set; }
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
