/*
 * Schedule frequency type entries from tb_sch_freq_type, exposed through two methods that forward
 * unchanged to the generic base.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 排程頻率類型
    /// </summary>
    public class SchFreqTypeRepository : Repository<tb_sch_freq_type, sch_freq_typeViewModel>
    {
        public SchFreqTypeRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// Pages through the base query; pageSize, pageNumber and whereClause are handed on
        /// untouched.
        /// </summary>
        public Task<List<sch_freq_typeViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<sch_freq_typeViewModel, bool>> whereClause)
        {
            return base.QueryAsync(pageSize, pageNumber, whereClause);
        }

        /// <summary>
        /// Hides the base method with new, yet simply returns the base task, so callers get
        /// identical results either way.
        /// </summary>
        public new Task<sch_freq_typeViewModel> SingleOrDefaultAsync(Expression<Func<sch_freq_typeViewModel, bool>> whereClause)
        {
            return base.SingleOrDefaultAsync(whereClause);
        }
    }
}
