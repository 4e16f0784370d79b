/*
 * Entity mapping a column within a column group to a mapping column and its description. The
 * four-part key, ordered 0 to 3 by [Column(Order)], lets the same column map differently in each
 * group but only once within a group.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 欄位群組之對應欄位
    /// </summary>
    public class tb_column_mapping
    {
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        [Key]
        [Column(Order = 2)]
        public string columnname { get; set; }
        [Key]
        [Column(Order = 3)]
        public string column_group_key { get; set; }
        public string mapping_column { get; set; }
        public string mapping_column_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
