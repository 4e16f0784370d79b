/*
 * Reads and adds user-role links in tb_user_role, creating its own context and taking the acting
 * user from the web identity or sys. Query blocks on the base QueryAsync. InsertAsync calls Insert
 * once for each item and does not call SaveAsync itself.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 使用者之角色
    /// </summary>
    public class UserRoleRepository : Repository<tb_user_role, user_roleViewModel>
    {
        public UserRoleRepository()
            : base(new CommSBPEntities(), HttpContext.Current?.User?.Identity?.Name ?? "sys", "UserRole", "")
        {
        }

        public List<user_roleViewModel> Query(int pageSize, int pageNumber, Expression<Func<user_roleViewModel, bool>> filter, bool order_type)
        {
            return QueryAsync(pageSize, pageNumber, filter, order_type).Result;
        }

        /// <summary>
        /// 一次新增多筆
        /// </summary>
        public Task InsertAsync(IEnumerable<user_roleViewModel> list)
        {
            // An empty list inserts nothing, and duplicates are passed on as given.
            foreach (user_roleViewModel model in list)
            {
                Insert(model);
            }
            return Task.CompletedTask;
        }
    }
}
