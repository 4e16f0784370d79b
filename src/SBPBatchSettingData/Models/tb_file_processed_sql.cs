/*
 * Holds one SQL statement to run after a file step is processed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案處理後執行SQL
    /// </summary>
    public class tb_file_processed_sql
    {
        /// <summary>
        /// Caller-supplied single key: each step has at most one post-processing statement, so any
        /// further SQL must fit in this one text.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
