namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 登入使用者
    /// </summary>
    public class user_menuViewModel
    {
        public userViewModel userViewModel { get; set; }
    }
}
