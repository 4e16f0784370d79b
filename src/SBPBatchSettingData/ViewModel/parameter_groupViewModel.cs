/*
 * Defines a parameter group by parameter_column_group, the key parameter_columnViewModel rows also
 * carry, with a description.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 參數群組
    /// </summary>
    public class parameter_groupViewModel
    {
        public string parameter_column_group { get; set; }
        public string parameter_group_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
