/*
 * Entity pairing a RoleName with a permission_no; it declares no [Key] property.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_rolename_permission
    {
        public string RoleName { get; set; }
        public string permission_no { get; set; }
    }
}
