/*
 * Entity for one column of a catalog table or view, keyed by schemaname, tablename and columnname,
 * with its display name, position, type, nullability, default, key flag and ttype.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料庫中資料表與檢視之欄位(目錄)，併自訂之中文名稱
    /// </summary>
    public class vw_table_view_column_list_ext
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
        public string columncname { get; set; }
        public int column_id { get; set; }
        public string data_type { get; set; }
        public string is_nullable { get; set; }
        public string default_value { get; set; }
        /// <summary>
        /// An int flag rather than a bool, matching tb_table_detail.is_pk.
        /// </summary>
        public int is_pk { get; set; }
        public string ttype { get; set; }
    }
}
