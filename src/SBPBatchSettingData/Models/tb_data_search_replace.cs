/*
 * Entity for one search-and-replace pair on a table column. Keying on schema, table, column and
 * search_value, in that order, allows many pairs per column but only one replacement per search
 * value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 匯入欄位之搜尋取代
    /// </summary>
    public class tb_data_search_replace
    {
        [Key, Column(Order = 0)]
        public string schemaname { get; set; }
        [Key, Column(Order = 1)]
        public string tablename { get; set; }
        [Key, Column(Order = 2)]
        public string columnname { get; set; }
        [Key, Column(Order = 3)]
        public string search_value { get; set; }
        public string replace_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
