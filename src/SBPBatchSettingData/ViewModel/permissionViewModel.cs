/*
 * A permission number with two descriptions: one of the permission and one of its function.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class permissionViewModel
    {
        public string permission_no { get; set; }
        public string permission_desc { get; set; }
        public string permission_func_desc { get; set; }
    }
}
