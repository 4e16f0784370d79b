/*
 * Names one column by its schema, table and column name, plus creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 匯出時加引號之欄位
    /// </summary>
    public class quote_columnViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
