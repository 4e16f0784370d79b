/*
 * Entity giving the create_sql text for each table, keyed by schemaname and tablename.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料庫中資料表之 CREATE TABLE 敘述(依目錄產生)
    /// </summary>
    public class vw_table_create_ext_sql
    {
        /// <summary>
        /// Composite key, so each table has exactly one row.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        public string create_sql { get; set; }
    }
}
