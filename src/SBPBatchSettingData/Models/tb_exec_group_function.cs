/*
 * Maps a program function number to a program set number, with a free-text note and audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 執行群組函式
    /// </summary>
    public class tb_exec_group_function
    {
        /// <summary>
        /// A single string key allows only one program set per function number.
        /// </summary>
        [Key]
        public string program_func_no { get; set; }
        public string ssis_program_set_no { get; set; }
        public string note { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
