/*
 * Entity for one code of a check category, keyed by code_key alone, with its code_type, code_no
 * and description.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檢查類別之代碼
    /// </summary>
    public class vw_code_check
    {
        [Key]
        public string code_key { get; set; }
        public string code_type { get; set; }
        public string code_no { get; set; }
        public string code_desc { get; set; }
    }
}
