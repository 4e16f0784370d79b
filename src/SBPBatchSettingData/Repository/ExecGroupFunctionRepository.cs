/*
 * Pages the execution group functions, and can limit them to those whose program set appears in
 * tb_sbp_program.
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
    /// 執行群組函式
    /// </summary>
    public class ExecGroupFunctionRepository : Repository<tb_exec_group_function, exec_group_functionViewModel>
    {
        public ExecGroupFunctionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 函式清單，is_filter 為 true 時限已設定於程式集(tb_sbp_program)之函式
        /// </summary>
        public Task<List<exec_group_functionViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<exec_group_functionViewModel, bool>> filter, bool order_type, bool is_filter)
        {
            IQueryable<tb_exec_group_function> functions = db.Set<tb_exec_group_function>().AsNoTracking();
            if (is_filter)
            {
                // A function is kept if any tb_sbp_program row shares its ssis_program_set_no.
                // Duplicate program rows do not duplicate functions, because this is an existence
                // test and not a join.
                functions = functions.Where(f => db.Set<tb_sbp_program>().Any(s => s.ssis_program_set_no == f.ssis_program_set_no));
            }
            // The caller's filter is applied after projection, so it must be written against
            // exec_group_functionViewModel. Expand inlines nested expressions so they can be
            // turned into SQL.
            return PageAsync(functions.Select(Projection<tb_exec_group_function, exec_group_functionViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
