/*
 * Entity mapping each object type code to its type_desc.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料庫程式物件類型
    /// </summary>
    public class vw_object_type_list_ext
    {
        [Key]
        public string type { get; set; }
        public string type_desc { get; set; }
    }
}
