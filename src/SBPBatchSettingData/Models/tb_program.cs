/*
 * Defines a program: name, description, business and program type keys and an SQL statement.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式
    /// </summary>
    public class tb_program
    {
        /// <summary>
        /// String key; the check, page, permission, set and SQL models carry program_no too.
        /// </summary>
        [Key]
        public string program_no { get; set; }
        public string program_name { get; set; }
        public string program_desc { get; set; }
        public string bus_type_key { get; set; }
        public string program_type_key { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
