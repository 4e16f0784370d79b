/*
 * One column of a custom table: its name and columncname, position, data type, nullability,
 * default value, key flag and memo, plus creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 自訂資料表之欄位定義
    /// </summary>
    public class table_detailViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string columncname { get; set; }
        public int column_id { get; set; }
        public int? col_index { get; set; }
        public string data_type { get; set; }
        /// <summary>
        /// is_nullable is a string and is_pk an int rather than bools; col_index is nullable while
        /// column_id is not.
        /// </summary>
        public string is_nullable { get; set; }
        public string default_value { get; set; }
        public int is_pk { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
