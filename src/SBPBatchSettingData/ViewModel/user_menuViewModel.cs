/*
 * Bundles a user with a list of page-to-menu entries; the list stays null until assigned.
 */
using System.Collections.Generic;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 登入使用者與其可用之選單頁面
    /// </summary>
    public class user_menuViewModel
    {
        public userViewModel userViewModel { get; set; }
        public List<program_page_menuViewModel> program_page_menuViewModel { get; set; }
    }
}
