/*
 * Lookup entity mapping each freq_subday_type number to a description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 排程每日內頻率單位(同 sysschedules.freq_subday_type)
    /// </summary>
    public class tb_sch_freq_subday_type
    {
        /// <summary>
        /// The caller writes the key value; the database does not generate it.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int freq_subday_type { get; set; }
        public string freq_subday_type_desc { get; set; }
    }
}
