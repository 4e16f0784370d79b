/*
 * A schedule definition whose freq_* and active_* integer fields share their names with columns of
 * SQL Server's sysschedules.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class schViewModel
    {
        public string sch_no { get; set; }
        public string sch_name { get; set; }
        public string sch_description { get; set; }
        public int freq_type { get; set; }
        public int freq_interval { get; set; }
        public int freq_subday_type { get; set; }
        public int freq_subday_interval { get; set; }
        public int freq_relative_interval { get; set; }
        public int freq_recurrence_factor { get; set; }
        /// <summary>
        /// Plain ints, not DateTime; in sysschedules the same-named columns hold dates as yyyyMMdd
        /// and times as HHmmss.
        /// </summary>
        public int active_start_date { get; set; }
        public int active_end_date { get; set; }
        public int active_start_time { get; set; }
        public int active_end_time { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
