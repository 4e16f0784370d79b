/*
 * A menu entry: menu_no with its description, creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class menuViewModel
    {
        public string menu_no { get; set; }
        public string menu_desc { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
