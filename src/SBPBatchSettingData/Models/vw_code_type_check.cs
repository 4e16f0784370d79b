/*
 * Entity listing each check category code_type with its column_count.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檢查類別
    /// </summary>
    public class vw_code_type_check
    {
        [Key]
        public string code_type { get; set; }
        public int column_count { get; set; }
    }
}
