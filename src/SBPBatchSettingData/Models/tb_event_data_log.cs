/*
 * Records one event payload as text under an event group, stamped with creator and creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 事件資料記錄
    /// </summary>
    public class tb_event_data_log
    {
        /// <summary>
        /// No DatabaseGenerated marker appears on this key, unlike the caller-supplied keys in
        /// other models.
        /// </summary>
        [Key]
        public long event_log_seq { get; set; }
        public string event_group { get; set; }
        public string event_data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
