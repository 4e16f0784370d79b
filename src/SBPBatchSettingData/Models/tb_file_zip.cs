/*
 * Names the execution groups whose files feed an archive setting.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 壓縮檔來源群組設定
    /// </summary>
    public class tb_file_zip
    {
        /// <summary>
        /// Key (zip_seq, src_exec_group): one archive may draw on several groups, each listed once;
        /// zip_seq matches tb_file_zip_list's key.
        /// </summary>
        [Key, Column(Order = 0)]
        public int zip_seq { get; set; }
        [Key, Column(Order = 1)]
        public string src_exec_group { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
