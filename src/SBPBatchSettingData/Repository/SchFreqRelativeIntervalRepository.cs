/*
 * Reads monthly relative-week entries from tb_sch_freq_relative_interval through the generic base,
 * adding only pass-through query methods.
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
    /// 排程每月相對週次
    /// </summary>
    public class SchFreqRelativeIntervalRepository : Repository<tb_sch_freq_relative_interval, sch_freq_relative_intervalViewModel>
    {
        public SchFreqRelativeIntervalRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// Forwards to the base paged query with the same page size, page number and filter; no
        /// ordering argument is passed here.
        /// </summary>
        public Task<List<sch_freq_relative_intervalViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<sch_freq_relative_intervalViewModel, bool>> whereClause)
        {
            return base.QueryAsync(pageSize, pageNumber, whereClause);
        }

        /// <summary>
        /// The new modifier hides the base member only for calls made through this type; both paths
        /// give the same result because this one just forwards.
        /// </summary>
        public new Task<sch_freq_relative_intervalViewModel> SingleOrDefaultAsync(Expression<Func<sch_freq_relative_intervalViewModel, bool>> whereClause)
        {
            return base.SingleOrDefaultAsync(whereClause);
        }
    }
}
