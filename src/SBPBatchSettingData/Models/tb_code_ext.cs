/*
 * Entity holding one code_value for each code_key, which is its single-column key, along with its
 * creator and creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 代碼延伸值
    /// </summary>
    public class tb_code_ext
    {
        [Key]
        public string code_key { get; set; }
        public string code_value { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
