/*
 * Attaches a check, by check_key and check_value, to one column named by schema, table and column,
 * with a memo and creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表欄位之警示檢查
    /// </summary>
    public class warning_checkViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string check_key { get; set; }
        public string check_value { get; set; }
        public string memo { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
