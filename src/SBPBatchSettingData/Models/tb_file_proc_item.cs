/*
 * Holds text pairs (text1, text2) used in processing a file step.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案處理項目
    /// </summary>
    public class tb_file_proc_item
    {
        /// <summary>
        /// Key (exec_file_seq, text1): a text1 value appears once per step, so it maps to only one
        /// text2.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key]
        [Column(Order = 1)]
        public string text1 { get; set; }
        public string text2 { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
