/*
 * Maps eng_name to cht_name, one row per eng_name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 詞彙
    /// </summary>
    public class tb_glossary
    {
        [Key]
        public string eng_name { get; set; }
        public string cht_name { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
