/*
 * Stores which permissions each program requires, mapping tb_program_permission rows to
 * program_permissionViewModel through the shared generic repository. Its View replaces the default
 * projection with left joins to tb_program and tb_permission, so reads carry the program's name
 * and description and a nested permission description. Writes still go through the base Insert and
 * SaveAsync. The batch Insert only queues rows, so the caller must still call SaveAsync to persist
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式所需之權限
    /// </summary>
    public class ProgramPermissionRepository : Repository<tb_program_permission, program_permissionViewModel>
    {
        public ProgramPermissionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附程式名稱、說明與權限說明
        /// </summary>
        protected override IQueryable<program_permissionViewModel> View()
        {
            // Both joins are left joins (join … into, then DefaultIfEmpty). A link row whose
            // program or permission row is missing is still returned, with the joined display
            // fields null.
            return from e in db.Set<tb_program_permission>().AsNoTracking()
                   join g in db.Set<tb_program>() on e.program_no equals g.program_no into gs
                   from g in gs.DefaultIfEmpty()
                   join p in db.Set<tb_permission>() on e.permission_no equals p.permission_no into ps
                   from p in ps.DefaultIfEmpty()
                   select new program_permissionViewModel
                   {
                       program_no = e.program_no,
                       permission_no = e.permission_no,
                       creator = e.creator,
                       create_time = e.create_time,
                       program_name = g.program_name,
                       program_desc = g.program_desc,
                       permissionViewModel = new permissionViewModel { permission_no = p.permission_no, permission_desc = p.permission_desc, permission_func_desc = p.permission_func_desc }
                   };
        }

        /// <summary>
        /// 一次新增多筆
        /// </summary>
        public void Insert(IEnumerable<program_permissionViewModel> list)
        {
            // Each model is queued on the shared context and in the base class's list of added
            // pairs. Nothing reaches the database until SaveAsync runs.
            foreach (program_permissionViewModel model in list)
            {
                Insert(model);
            }
        }
    }
}
