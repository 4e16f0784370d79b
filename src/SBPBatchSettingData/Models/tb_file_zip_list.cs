/*
 * Defines an archive: its file name, execution group, parameter group and active flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 壓縮檔案設定
    /// </summary>
    public class tb_file_zip_list
    {
        /// <summary>
        /// Caller-supplied int key; tb_file_zip rows use the same zip_seq to list source groups.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int zip_seq { get; set; }
        public string zip_filename { get; set; }
        public string exec_group { get; set; }
        public string parameter_column_group { get; set; }
        /// <summary>
        /// Nullable flag: null differs from false.
        /// </summary>
        public bool? is_active { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
