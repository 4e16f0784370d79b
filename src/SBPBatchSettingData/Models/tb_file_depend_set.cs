/*
 * Lists the files a file step depends on, one row per dependency, each with the depended-on file
 * name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案相依設定
    /// </summary>
    public class tb_file_depend_set
    {
        /// <summary>
        /// Key (exec_file_seq, exec_file_depend_seq) lets one step hold several dependencies, each
        /// under a distinct depend number.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key]
        [Column(Order = 1)]
        public long exec_file_depend_seq { get; set; }
        public string depend_filename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
