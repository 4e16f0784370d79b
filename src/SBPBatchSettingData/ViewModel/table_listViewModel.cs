/*
 * A custom table by schema and table name, with tablecname, a category description and
 * err_columnname, plus creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 自訂資料表定義
    /// </summary>
    public class table_listViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string tablecname { get; set; }
        public string table_cat_desc { get; set; }
        public string err_columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
