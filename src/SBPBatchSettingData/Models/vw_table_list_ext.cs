/*
 * Entity for a catalog table or view, keyed by schemaname and tablename, with the same tablecname,
 * err_columnname and creator fields as tb_table_list plus category and ttype.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料庫中之資料表與檢視(目錄)，併自訂之中文名稱與分類；ttype U 資料表、V 檢視
    /// </summary>
    public class vw_table_list_ext
    {
        [Key]
        [Column(Order = 0)]
        public string schemaname { get; set; }
        [Key]
        [Column(Order = 1)]
        public string tablename { get; set; }
        public string tablecname { get; set; }
        public string category { get; set; }
        public string ttype { get; set; }
        public string err_columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
