/*
 * Entity for a user, keyed by userName, with a password field.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    public class tb_user
    {
        [Key]
        public string userName { get; set; }
        public string password { get; set; }
    }
}
