/*
 * Lists permission codes with two optional narrowings, by a role's granted permissions and by a
 * program's required permissions, before handing the query to the base PageAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 權限代號
    /// </summary>
    public class PermissionRepository : Repository<tb_permission, permissionViewModel>
    {
        public PermissionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 權限清單，RoleName 有值時限此角色擁有者，program_no 有值時限此程式所需者
        /// </summary>
        public Task<List<permissionViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<permissionViewModel, bool>> filter, string RoleName, string program_no, bool order_type)
        {
            IQueryable<tb_permission> permissions = db.Set<tb_permission>().AsNoTracking();
            if (!string.IsNullOrEmpty(RoleName))
            {
                // Keeps permissions granted to RoleName in tb_rolename_permission. An empty or
                // null RoleName skips this step.
                permissions = permissions.Where(p => db.tb_rolename_permission.Any(r => r.RoleName == RoleName && r.permission_no == p.permission_no));
            }
            if (!string.IsNullOrEmpty(program_no))
            {
                // Keeps permissions required by program_no in tb_program_permission. When both
                // arguments are given, both tests must hold.
                permissions = permissions.Where(p => db.Set<tb_program_permission>().Any(g => g.program_no == program_no && g.permission_no == p.permission_no));
            }
            // The entity tests run first, then the base Projection maps rows to
            // permissionViewModel before the caller's expanded filter applies.
            return PageAsync(permissions.Select(Projection<tb_permission, permissionViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
