/*
 * Pairs one user name with one role name, both plain strings.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class user_roleViewModel
    {
        public string userName { get; set; }
        public string roleName { get; set; }
    }
}
