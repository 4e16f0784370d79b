using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class UserMenuRepository : Repository<tb_user, userViewModel>
    {
        public UserMenuRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 以帳號密碼取得登入使用者，不符時傳回 null
        /// </summary>
        public async Task<user_menuViewModel> QueryAsync(string userName, string password)
        {
            userViewModel user = await SingleOrDefaultAsync(p => p.userName == userName && p.password == password);
            if (user == null)
            {
                DidError = true;
                ErrorMessage = ErrorMessage ?? "帳號或密碼錯誤";
                Message = string.Format("{0}登入失敗", userName);
                return null;
            }
            return new user_menuViewModel { userViewModel = user };
        }
    }
}
