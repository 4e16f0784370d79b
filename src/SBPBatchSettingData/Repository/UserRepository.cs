/*
 * Lists and signs out tb_user users. Query builds an untracked user query, narrows it to one
 * role's members through tb_user_role when roleName is given, projects it to userViewModel and
 * applies the caller's filter before paging. LogoutAsync only abandons the current web session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using LinqKit;
using Microsoft.EntityFrameworkCore;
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
        /// Without a signed-in web user the acting name falls back to sys, and the action is left
        /// empty.
        /// </summary>
        public UserRepository(CommSBPEntities db)
            : base(db, HttpContext.Current?.User?.Identity?.Name ?? "sys", "User", "")
        {
        }

        /// <summary>
        /// 結束登入工作階段
        /// </summary>
        public Task LogoutAsync(userViewModel entity)
        {
            // The entity argument is not used; outside a request or without a session, nothing
            // happens.
            HttpContext.Current?.Session?.Abandon();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 使用者清單，roleName 有值時限此角色之使用者
        /// </summary>
        public List<userViewModel> Query(int pageSize, int pageNumber, Expression<Func<userViewModel, bool>> filter, string roleName, bool order_type)
        {
            IQueryable<tb_user> users = db.tb_user.AsNoTracking();
            if (!string.IsNullOrEmpty(roleName))
            {
                users = users.Where(u => db.tb_user_role.Any(r => r.roleName == roleName && r.userName == u.userName));
            }
            // The filter targets the view model, so it runs after projection; LinqKit Expand
            // inlines invoked sub-expressions so the query provider can translate them, and
            // .Result blocks until paging completes.
            return PageAsync(users.Select(Projection<tb_user, userViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type).Result;
        }
    }
}
