/*
 * Holds one SQL statement per table step, used to fetch the last data for a loop.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料迴圈(For)之最後資料 SQL
    /// </summary>
    public class tb_for_lastdata_sql_statement
    {
        /// <summary>
        /// Caller-supplied key named exec_table_seq rather than exec_file_seq, giving one statement
        /// per table step.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_table_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
