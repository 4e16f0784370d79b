/*
 * Entity adding attachments to an email sent for a group and status. Its first three key columns
 * match tb_email's key, and attach_exec_group extends that key so one email can take files from
 * several groups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 郵件附件：附上 attach_exec_group 群組產出之檔案
    /// </summary>
    public class tb_email_attach
    {
        [Key]
        [Column(Order = 0)]
        public string exec_group { get; set; }
        [Key]
        [Column(Order = 1)]
        public string exec_status_key { get; set; }
        [Key]
        [Column(Order = 2)]
        public string email_id { get; set; }
        [Key]
        [Column(Order = 3)]
        public string attach_exec_group { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
