using System.Threading.Tasks;
using System.Web;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class UserRepository : Repository<tb_user, userViewModel>
    {
        public UserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 結束登入工作階段
        /// </summary>
        public Task LogoutAsync(userViewModel entity)
        {
            HttpContext.Current?.Session?.Abandon();
            return Task.CompletedTask;
        }
    }
}
