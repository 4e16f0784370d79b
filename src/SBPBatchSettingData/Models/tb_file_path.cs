/*
 * Stores folder paths for file steps, one per path type, each with a path key and the path itself.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案作業之路徑：file_path_type_key 為路徑類別(代碼)，exec_file_seq 0 為預設路徑
    /// </summary>
    public class tb_file_path
    {
        /// <summary>
        /// Key (exec_file_seq, file_path_type_key): with 0 as the default step, each path type has
        /// at most one default path and at most one path per step.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key]
        [Column(Order = 1)]
        public string file_path_type_key { get; set; }
        public string file_path_key { get; set; }
        public string file_path { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
