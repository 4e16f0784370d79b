/*
 * Manages which permissions each role has, mapping tb_rolename_permission rows to
 * role_permissionViewModel through the base repository. View left-joins tb_permission so each row
 * carries a nested permission description. The batch Insert queues each model through the base
 * Insert for a later SaveAsync.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 角色所擁有之權限(Auth 依此判斷)
    /// </summary>
    public class RolePermissionRepository : Repository<tb_rolename_permission, role_permissionViewModel>
    {
        public RolePermissionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附權限說明
        /// </summary>
        protected override IQueryable<role_permissionViewModel> View()
        {
            // Because of the left join, a role-permission row whose permission number has no
            // tb_permission row still appears. Its nested permissionViewModel then has null
            // fields.
            return from r in db.tb_rolename_permission.AsNoTracking()
                   join p in db.Set<tb_permission>() on r.permission_no equals p.permission_no into ps
                   from p in ps.DefaultIfEmpty()
                   select new role_permissionViewModel
                   {
                       RoleName = r.RoleName,
                       permission_no = r.permission_no,
                       permissionViewModel = new permissionViewModel { permission_no = p.permission_no, permission_desc = p.permission_desc, permission_func_desc = p.permission_func_desc }
                   };
        }

        /// <summary>
        /// 一次新增多筆
        /// </summary>
        public void Insert(IEnumerable<role_permissionViewModel> list)
        {
            // Each model goes through the base Insert, one at a time. Nothing is written until
            // SaveAsync runs.
            foreach (role_permissionViewModel model in list)
            {
                Insert(model);
            }
        }
    }
}
