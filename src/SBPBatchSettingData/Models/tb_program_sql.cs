/*
 * Holds one SQL statement and function description per program number.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式之 SQL 敘述
    /// </summary>
    public class tb_program_sql
    {
        [Key]
        public string program_no { get; set; }
        public string program_func_desc { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
