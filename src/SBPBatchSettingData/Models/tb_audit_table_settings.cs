/*
 * Entity naming an audited table; it has no [Key], so its key is set in CommSBPEntities.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_audit_table_settings
    {
        public string schemaname { get; set; }
        public string tablename { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
