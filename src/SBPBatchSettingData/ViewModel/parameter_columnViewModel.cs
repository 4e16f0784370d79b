/*
 * One parameter name and its value inside the group named by parameter_column_group, the key it
 * shares with parameter_groupViewModel.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 參數群組之參數
    /// </summary>
    public class parameter_columnViewModel
    {
        public string parameter_column_group { get; set; }
        public string parameter_column { get; set; }
        public string parameter_column_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
