/*
 * Entity linking an exec group and an execution status to an email definition. The three-part key
 * allows several emails for one group and status, but each email only once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 批次群組於某執行狀態時寄送之郵件(email_id 為 tb_email_user)
    /// </summary>
    public class tb_email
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
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
