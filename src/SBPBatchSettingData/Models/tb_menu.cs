/*
 * Defines a menu by number and description; tb_program_page_menu rows carry the same menu_no.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 選單
    /// </summary>
    public class tb_menu
    {
        [Key]
        public string menu_no { get; set; }
        public string menu_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
