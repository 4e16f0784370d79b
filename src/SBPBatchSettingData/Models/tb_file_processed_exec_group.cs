/*
 * Names the execution group and program set to run after a file step is processed, one row per
 * step.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案處理後執行群組
    /// </summary>
    public class tb_file_processed_exec_group
    {
        /// <summary>
        /// Caller-supplied key: the database does not generate it, and a second row for the same
        /// step conflicts.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string exec_group { get; set; }
        public string ssis_program_set_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
