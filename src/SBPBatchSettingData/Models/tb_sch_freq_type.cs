/*
 * Lookup entity mapping each freq_type number to a description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 排程頻率類型(同 SQL Server sysschedules.freq_type)
    /// </summary>
    public class tb_sch_freq_type
    {
        /// <summary>
        /// Not database-generated, so an insert keeps the freq_type value it is given.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int freq_type { get; set; }
        public string freq_type_desc { get; set; }
    }
}
