/*
 * Places a page in a menu by page_name and menu_no, and can also carry the full page and menu
 * objects nested.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class program_page_menuViewModel
    {
        public string page_name { get; set; }
        public string menu_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public program_pageViewModel program_pageViewModel { get; set; }
        public menuViewModel menuViewModel { get; set; }
    }
}
