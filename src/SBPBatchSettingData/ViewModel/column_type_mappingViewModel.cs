/*
 * Carries a type mapping keyed only by column name, with no schema or table, and holds both a type
 * key and a type string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 欄位名稱對應之資料型態
    /// </summary>
    public class column_type_mappingViewModel
    {
        public string columnname { get; set; }
        public string column_type_key { get; set; }
        public string column_type { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
