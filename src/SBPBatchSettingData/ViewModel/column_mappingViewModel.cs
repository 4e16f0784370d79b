/*
 * Carries one mapping row: a column identified by schema, table and column name, its group key,
 * and the mapped column with that column's description.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 欄位群組之對應欄位
    /// </summary>
    public class column_mappingViewModel
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string column_group_key { get; set; }
        public string mapping_column { get; set; }
        public string mapping_column_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
