/*
 * A program definition with number, name, description, business and program type keys, and an SQL
 * text; bus_type and program_type are plain strings carried beside those keys.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class programViewModel
    {
        public string program_no { get; set; }
        public string program_name { get; set; }
        public string program_desc { get; set; }
        public string bus_type_key { get; set; }
        public string program_type_key { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string bus_type { get; set; }
        public string program_type { get; set; }
    }
}
