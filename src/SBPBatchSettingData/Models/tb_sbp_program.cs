/*
 * Entity for one program set, keyed by ssis_program_set_no, carrying its description plus the
 * creator and optional create_time of the row.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式集
    /// </summary>
    public class tb_sbp_program
    {
        [Key]
        public string ssis_program_set_no { get; set; }
        public string program_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
