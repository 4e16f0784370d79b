/*
 * Lists the permissions a program requires, one row per program and permission pair.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式所需權限
    /// </summary>
    public class tb_program_permission
    {
        /// <summary>
        /// Order starts at 1; only the relative order of key parts counts.
        /// </summary>
        [Key, Column(Order = 1)]
        public string program_no { get; set; }
        [Key, Column(Order = 2)]
        public string permission_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
