/*
 * One audit row: controller name, action and a JSON text, keyed by seq, with creator and creation
 * time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class webapi_auditViewModel
    {
        public long seq { get; set; }
        public string controller_name { get; set; }
        public string action { get; set; }
        public string json_data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
