/*
 * Lists which files to extract from an archive for a file step, each with a file path.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 解壓縮指定檔案設定
    /// </summary>
    public class tb_file_unzip_set
    {
        /// <summary>
        /// Key (exec_file_seq, unzip_filename) allows one path per file name per step.
        /// </summary>
        [Key, Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key, Column(Order = 1)]
        public string unzip_filename { get; set; }
        public string file_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
