/*
 * Places a page in a menu; a page may appear in several menus, once each.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式頁面所在選單
    /// </summary>
    public class tb_program_page_menu
    {
        /// <summary>
        /// Key parts start at Order 1; only their relative order counts, so this works as starting
        /// at 0.
        /// </summary>
        [Key, Column(Order = 1)]
        public string page_name { get; set; }
        [Key, Column(Order = 2)]
        public string menu_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
