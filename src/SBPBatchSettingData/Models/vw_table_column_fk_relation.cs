/*
 * Entity for one column pairing in a foreign key: the source schemaname.tablename.columnname and
 * the referenced fk_schemaname.fk_tablename.fk_columnname.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 外鍵之欄位對應
    /// </summary>
    public class vw_table_column_fk_relation
    {
        /// <summary>
        /// The key includes columnname after fk_name, so a multi-column foreign key yields one row
        /// per column.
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
        [Key]
        [Column(Order = 3)]
        public string columnname { get; set; }
        public string fk_schemaname { get; set; }
        public string fk_tablename { get; set; }
        public string fk_columnname { get; set; }
    }
}
