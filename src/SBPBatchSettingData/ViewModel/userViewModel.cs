/*
 * Login credentials: a user name and a password string.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    public class userViewModel
    {
        public string userName { get; set; }
        public string password { get; set; }
    }
}
