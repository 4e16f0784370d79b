/*
 * Entity for one lookup entry on a table column, pairing lookup_src with its lookup_result. The
 * ordered four-part key allows one result for each source value in each column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 匯入欄位之對照(查表)
    /// </summary>
    public class tb_data_lookup
    {
        [Key, Column(Order = 0)]
        public string schemaname { get; set; }
        [Key, Column(Order = 1)]
        public string tablename { get; set; }
        [Key, Column(Order = 2)]
        public string columnname { get; set; }
        [Key, Column(Order = 3)]
        public string lookup_src { get; set; }
        public string lookup_result { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
