/*
 * Defines a permission code with a description and a function description, without audit columns.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 權限代號
    /// </summary>
    public class tb_permission
    {
        [Key]
        public string permission_no { get; set; }
        public string permission_desc { get; set; }
        public string permission_func_desc { get; set; }
    }
}
