/*
 * Entity for one recorded column change: the table and column, the changed row's key value, the
 * old and new values as text, and an action key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料異動紀錄
    /// </summary>
    public class tb_audit_logger
    {
        /// <summary>
        /// A single long key, one row per logged change.
        /// </summary>
        [Key]
        public long seq { get; set; }
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string columnname { get; set; }
        public string keyvalue { get; set; }
        public string oldvalue { get; set; }
        public string newvalue { get; set; }
        public string audit_action_key { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
