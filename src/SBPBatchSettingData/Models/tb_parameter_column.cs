/*
 * Holds each named value of a parameter group.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 參數群組之參數
    /// </summary>
    public class tb_parameter_column
    {
        /// <summary>
        /// Key (parameter_column_group, parameter_column): a name appears once per group, so it has
        /// one value.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string parameter_column_group { get; set; }
        [Key]
        [Column(Order = 1)]
        public string parameter_column { get; set; }
        public string parameter_column_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
