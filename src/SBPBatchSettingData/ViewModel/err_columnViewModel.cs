/*
 * Carries one column named by schema, table and column, with the creator and an optional creation
 * time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 資料表之錯誤訊息欄位
    /// </summary>
    public class err_columnViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
