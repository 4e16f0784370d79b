/*
 * Maps a page name to its description and the program it belongs to, one program per page.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 程式頁面
    /// </summary>
    public class tb_program_page
    {
        [Key]
        public string page_name { get; set; }
        public string page_desc { get; set; }
        public string program_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
