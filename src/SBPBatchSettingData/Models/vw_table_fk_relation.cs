/*
 * Entity for one foreign key between two tables at table level, without column detail.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料表之外鍵：schemaname.tablename 參考 fk_schemaname.fk_tablename
    /// </summary>
    public class vw_table_fk_relation
    {
        /// <summary>
        /// The key is fk_name, schemaname and tablename, so there is one row per foreign key and
        /// owning table.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public string fk_name { get; set; }
        [Key]
        [Column(Order = 1)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 2)]
        public string tablename { get; set; }
        public string fk_schemaname { get; set; }
        public string fk_tablename { get; set; }
    }
}
