/*
 * Lookup entity mapping each freq_relative_interval number to a description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 排程每月相對週次(同 sysschedules.freq_relative_interval)
    /// </summary>
    public class tb_sch_freq_relative_interval
    {
        /// <summary>
        /// The key is not database-generated, so each insert must supply the number itself.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int freq_relative_interval { get; set; }
        public string freq_relative_interval_desc { get; set; }
    }
}
