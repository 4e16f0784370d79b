/*
 * Holds one date format, start position and offset per file step, keyed by exec_file_seq.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案日期篩選
    /// </summary>
    public class tb_file_date_filter
    {
        /// <summary>
        /// DatabaseGeneratedOption.None means callers must supply exec_file_seq; the database does
        /// not generate it.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string date_format { get; set; }
        /// <summary>
        /// Non-nullable ints, so an unset position or offset is stored as 0.
        /// </summary>
        public int date_start_pos { get; set; }
        public int date_offset { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
