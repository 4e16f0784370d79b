/*
 * Repository over tb_audit_column_settings with generic reads that project rows into any
 * caller-chosen T. Each query starts from an untracked set and, when asked, narrows it to one
 * table. It then projects with Projection, applies the caller's filter after LinqKit Expand and
 * hands the result to the inherited PageAsync.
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
    /// 稽核資料表之欄位
    /// </summary>
    public class AuditTableDetailRepository : Repository<tb_audit_column_settings, audit_column_settingsViewModel>
    {
        public AuditTableDetailRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 以 T 之欄位取得清單；is_table 為 true 時限 schemaname.tablename 之欄位
        /// </summary>
        public Task<List<T>> QueryAsync<T>(int pageSize, int pageNumber, Expression<Func<T, bool>> filter, string schemaname, string tablename, bool order_type, bool is_table) where T : class, new()
        {
            IQueryable<tb_audit_column_settings> columns = db.Set<tb_audit_column_settings>().AsNoTracking();
            if (is_table)
            {
                // Applied on the entity before projection, so it works whatever fields T has; it
                // is skipped entirely when is_table is false.
                columns = columns.Where(c => c.schemaname == schemaname && c.tablename == tablename);
            }
            // filter.Expand() inlines any Invoke calls in the expression so the provider can
            // translate it. The filter is written against T, hence it comes after the Select.
            return PageAsync(columns.Select(Projection<tb_audit_column_settings, T>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// 以 T 之欄位取得單筆
        /// </summary>
        public async Task<T> SingleOrDefaultAsync<T>(Expression<Func<T, bool>> filter) where T : class, new()
        {
            List<T> rows = await PageAsync(db.Set<tb_audit_column_settings>().AsNoTracking().Select(Projection<tb_audit_column_settings, T>()).Where(filter.Expand()), 0, 0, true);
            // SingleOrDefault returns null when nothing matched and throws
            // InvalidOperationException when more than one row did.
            return rows.SingleOrDefault();
        }
    }
}
