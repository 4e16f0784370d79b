/*
 * Lists the programs in a program set, one row per set and program.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式集所含程式
    /// </summary>
    public class tb_program_set
    {
        [Key, Column(Order = 1)]
        public string ssis_program_set_no { get; set; }
        [Key, Column(Order = 2)]
        public string program_no { get; set; }
        /// <summary>
        /// The set description repeats on each row of the set, so changing it means updating every
        /// row.
        /// </summary>
        public string ssis_program_set_desc { get; set; }
    }
}
