/*
 * Keeps role names with its own context instead of the generic base class. QueryAsync pages role
 * names from tb_role and can narrow them by a caller predicate, by a permission in
 * tb_rolename_permission and by a user in tb_user_role. InsertAsnys and DeleteAsync only queue
 * changes, and SaveAsync writes them. Querying and saving set DidError and ErrorMessage on
 * failure, while SingleOrDefault, InsertAsnys and DeleteAsync let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPUTIL;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 角色(名稱)
    /// </summary>
    public class RoleRepository
    {
        /// <summary>
        /// Each instance creates its own context, so changes queued here are not seen by another
        /// repository's context until they are saved.
        /// </summary>
        private readonly CommSBPEntities db = new CommSBPEntities();
        private int totalRows;

        public bool DidError { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }

        public int GetTotalRows()
        {
            return totalRows;
        }

        /// <summary>
        /// 角色清單，permission_no 有值時限擁有此權限之角色，userName 有值時限此使用者之角色；未設條件之 predicate 不過濾
        /// </summary>
        public async Task<List<string>> QueryAsync(int pageSize, int pageNumber, ExpressionStarter<string> predicate, string permission_no, string userName, bool order_type)
        {
            try
            {
                IQueryable<string> roles = db.Set<tb_role>().AsNoTracking().Select(r => r.roleName);
                if (predicate.IsStarted)
                {
                    // Expand inlines nested expressions so EF Core can translate the combined
                    // predicate.
                    roles = roles.Where(((Expression<Func<string, bool>>)predicate).Expand());
                }
                if (!string.IsNullOrEmpty(permission_no))
                {
                    // The permission and user filters combine with AND. With both set, only roles
                    // that have the permission and are assigned to the user are returned.
                    roles = roles.Where(r => db.tb_rolename_permission.Any(p => p.RoleName == r && p.permission_no == permission_no));
                }
                if (!string.IsNullOrEmpty(userName))
                {
                    roles = roles.Where(r => db.tb_user_role.Any(u => u.roleName == r && u.userName == userName));
                }
                // The count is taken after filtering and before paging, so GetTotalRows gives the
                // full number of matches.
                totalRows = roles.Count();
                // Role names sort as strings, ascending when order_type is true. Ordering before
                // Skip makes pages follow a fixed order.
                roles = order_type ? roles.OrderBy(r => r) : roles.OrderByDescending(r => r);
                if (pageSize > 0)
                {
                    // Page numbers below 1 count as 1. A pageSize of 0 or less returns all
                    // matching roles.
                    roles = roles.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize);
                }
                return roles.ToList();
            }
            catch (Exception ex)
            {
                DidError = true;
                ErrorMessage = util.GetException(ex);
                return new List<string>();
            }
        }

        public string SingleOrDefault(ExpressionStarter<string> predicate)
        {
            // Unlike QueryAsync, the predicate is always applied. SingleOrDefault throws if more
            // than one role name matches, and that exception is not caught here.
            string role = db.Set<tb_role>().AsNoTracking().Select(r => r.roleName).Where(((Expression<Func<string, bool>>)predicate).Expand()).SingleOrDefault();
            totalRows = role == null ? 0 : 1;
            return role;
        }

        public async Task InsertAsnys(string roleName)
        {
            // Only queued on this repository's context; SaveAsync writes it.
            db.Set<tb_role>().Add(new tb_role { roleName = roleName });
        }

        /// <summary>
        /// 刪除角色及其使用者、權限之設定
        /// </summary>
        public async Task DeleteAsync(string roleName)
        {
            // Each RemoveRange runs its query, loads the matching rows and marks them Deleted. All
            // three tables are then changed by a single SaveChanges.
            db.Set<tb_role>().RemoveRange(db.Set<tb_role>().Where(r => r.roleName == roleName));
            db.tb_user_role.RemoveRange(db.tb_user_role.Where(r => r.roleName == roleName));
            db.tb_rolename_permission.RemoveRange(db.tb_rolename_permission.Where(r => r.RoleName == roleName));
        }

        public async Task SaveAsync(string message)
        {
            try
            {
                // Unlike the generic SaveAsync, an earlier DidError does not block this save, and
                // no audit rows are written.
                db.SaveChanges();
                Message = string.Format("{0}成功", message);
            }
            catch (Exception ex)
            {
                DidError = true;
                ErrorMessage = util.GetException(ex);
                Message = string.Format("{0}失敗", message);
            }
        }
    }
}
