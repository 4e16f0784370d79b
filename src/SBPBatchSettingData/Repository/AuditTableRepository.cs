/*
 * Repository over tb_audit_table_settings with two generic reads. Each projects rows to a
 * caller-chosen T, filters them with a LinqKit-expanded predicate on T and passes them to the
 * inherited PageAsync.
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
    /// 稽核資料表(其 tablename 為 Controller 者寫入 NLog)
    /// </summary>
    public class AuditTableRepository : Repository<tb_audit_table_settings, audit_table_settingsViewModel>
    {
        public AuditTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 以 T 之欄位取得清單
        /// </summary>
        public Task<List<T>> QueryAsync<T>(int pageSize, int pageNumber, Expression<Func<T, bool>> filter, bool order_type) where T : class, new()
        {
            // The filter follows the Select because it is expressed over T, not over the entity;
            // Expand lets the provider translate any invoked sub-expressions.
            return PageAsync(db.tb_audit_table_settings.AsNoTracking().Select(Projection<tb_audit_table_settings, T>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// 以 T 之欄位取得單筆
        /// </summary>
        public async Task<T> SingleOrDefaultAsync<T>(Expression<Func<T, bool>> filter) where T : class, new()
        {
            List<T> rows = await PageAsync(db.Set<tb_audit_table_settings>().AsNoTracking().Select(Projection<tb_audit_table_settings, T>()).Where(filter.Expand()), 0, 0, true);
            // Returns null if no row matches; more than one match throws
            // InvalidOperationException.
            return rows.SingleOrDefault();
        }
    }
}
