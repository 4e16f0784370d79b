/*
 * A page named page_name tied to a program by program_no; ProgramViewModel can carry that program
 * nested, or stay null.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class program_pageViewModel
    {
        public string page_name { get; set; }
        public string page_desc { get; set; }
        public string program_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public programViewModel ProgramViewModel { get; set; }
    }
}
