/*
 * Holds only a role name, which is the whole row and its key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 角色
    /// </summary>
    public class tb_role
    {
        [Key]
        public string roleName { get; set; }
    }
}
