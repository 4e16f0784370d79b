/*
 * Configures one check for a program: which temp table column to look up in which check table
 * column, and the error key and description to report.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式檢查：暫存表欄位須存在於檢查表
    /// </summary>
    public class tb_program_check
    {
        /// <summary>
        /// Single key, so one check per program; tb_program_check_pk rows with the same program_no
        /// hold its key column pairs.
        /// </summary>
        [Key]
        public string program_no { get; set; }
        public string program_func_desc { get; set; }
        public string temp_schema { get; set; }
        public string temp_table { get; set; }
        public string temp_column_check { get; set; }
        public string check_table { get; set; }
        public string check_column { get; set; }
        public string bus_type_key { get; set; }
        /// <summary>
        /// Named prog_type_key here but program_type_key in tb_program; code matching the two must
        /// use each name as it stands.
        /// </summary>
        public string prog_type_key { get; set; }
        public string err_key { get; set; }
        public string err_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
