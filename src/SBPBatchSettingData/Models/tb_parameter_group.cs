/*
 * Defines a parameter group by name and description; tb_parameter_column rows hold its values
 * under the same group name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 參數群組
    /// </summary>
    public class tb_parameter_group
    {
        [Key]
        public string parameter_column_group { get; set; }
        public string parameter_group_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
