/*
 * Entity pairing a userName with a roleName; it declares no [Key] property.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_user_role
    {
        public string userName { get; set; }
        public string roleName { get; set; }
    }
}
