/*
 * Entity for a column's membership in a column group, combining catalog column data with the
 * group's mapping_column and its description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 欄位群組之對應欄位，併資料庫目錄之欄位資訊
    /// </summary>
    public class vw_table_view_column_group_list_ext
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
        /// <summary>
        /// The fourth key part, column_group_key, lets one column appear in several groups.
        /// </summary>
        [Key]
        [Column(Order = 3)]
        public string column_group_key { get; set; }
        public string columncname { get; set; }
        /// <summary>
        /// Nullable here, unlike column_id in vw_table_view_column_list_ext.
        /// </summary>
        public int? column_id { get; set; }
        public string data_type { get; set; }
        public string mapping_column { get; set; }
        public string mapping_column_desc { get; set; }
    }
}
