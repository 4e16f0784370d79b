/*
 * Pairs a role name with a permission number and, when set, the nested permission.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class role_permissionViewModel
    {
        public string RoleName { get; set; }
        public string permission_no { get; set; }
        public permissionViewModel permissionViewModel { get; set; }
    }
}
