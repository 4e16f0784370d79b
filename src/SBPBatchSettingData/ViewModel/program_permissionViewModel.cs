/*
 * Pairs a program with a permission by program_no and permission_no, carrying the program's name
 * and description and the nested permission along.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class program_permissionViewModel
    {
        public string program_no { get; set; }
        public string permission_no { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
        public string program_name { get; set; }
        public string program_desc { get; set; }
        public permissionViewModel permissionViewModel { get; set; }
    }
}
