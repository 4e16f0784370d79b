/*
 * Entity recording one web API call: controller name, action, JSON payload, creator and time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_webapi_audit
    {
        /// <summary>
        /// A long key allows values beyond the int range.
        /// </summary>
        [Key]
        public long seq { get; set; }
        public string controller_name { get; set; }
        public string action { get; set; }
        public string json_data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
