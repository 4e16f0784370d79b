/*
 * Holds the processing type and a note for a file step; tb_file_proc_item rows carry the same
 * exec_file_seq key column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案處理
    /// </summary>
    public class tb_file_proc
    {
        /// <summary>
        /// Caller-supplied key, so each exec_file_seq has at most one processing type.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string proc_type { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
