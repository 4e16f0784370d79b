/*
 * Entity for one deletion rule on a table, naming the date column and its format column, a
 * datepart, a keep_num count and a delete method key, plus an exec group and an execution order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 刪除歷史資料設定：exec_table_seq 由程式取號
    /// </summary>
    public class tb_del_table
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        public int? exec_seq { get; set; }
        public string tablefullname { get; set; }
        public string date_columnname { get; set; }
        public string dateformat_columnname { get; set; }
        public string datepart { get; set; }
        /// <summary>
        /// Not nullable, so it is 0 when left unset.
        /// </summary>
        public int keep_num { get; set; }
        public string del_method_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
