/*
 * Carries one deletion setting per table execution number: group and order, full table name, date
 * columns, a datepart string, a keep count and a method key.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 刪除歷史資料設定
    /// </summary>
    public class del_tableViewModel
    {
        public long exec_table_seq { get; set; }
        public string exec_group { get; set; }
        public int? exec_seq { get; set; }
        public string tablefullname { get; set; }
        public string date_columnname { get; set; }
        public string dateformat_columnname { get; set; }
        public string datepart { get; set; }
        /// <summary>
        /// A non-nullable int, so an unset value reads as 0.
        /// </summary>
        public int keep_num { get; set; }
        public string del_method_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
