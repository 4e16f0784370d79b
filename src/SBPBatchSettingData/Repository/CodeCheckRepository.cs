/*
 * Repository for tb_code_check settings plus two lookups over vw_code_check and
 * vw_code_type_check. Each query projects untracked rows into a view model and applies any filter
 * or keyword. It then orders by the key column in the direction order_type gives and passes the
 * result, with that same order_type, to the inherited PageAsync. The generic overloads must be
 * called with an explicit type argument because T appears in no parameter.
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
    /// 欄位代碼檢查：欄位之值須為 check_type 類別之代碼
    /// </summary>
    public class CodeCheckRepository : Repository<tb_code_check, code_checkViewModel>
    {
        public CodeCheckRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 檢查設定清單(keyword 已由呼叫端併入 filter)
        /// </summary>
        public Task<List<code_checkViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<code_checkViewModel, bool>> filter, bool order_type, string keyword)
        {
            // Resolves to the inherited four-argument QueryAsync. The generic overloads here are
            // not candidates, since their T cannot be inferred.
            return QueryAsync(pageSize, pageNumber, filter, order_type);
        }

        /// <summary>
        /// 檢查類別之代碼(vw_code_check)；T 為呼叫端指名之檢視
        /// </summary>
        public Task<List<vw_code_checkViewModel>> QueryAsync<T>(int pageSize, int pageNumber, Expression<Func<vw_code_checkViewModel, bool>> filter, bool order_type)
        {
            // The filter is on the projected view model, so it is applied after the Select.
            IQueryable<vw_code_checkViewModel> rows = db.Set<vw_code_check>().AsNoTracking().Select(Projection<vw_code_check, vw_code_checkViewModel>()).Where(filter.Expand());
            // Sorted by code_key here: true gives ascending, so A01 comes before B01.
            return PageAsync(order_type ? rows.OrderBy(r => r.code_key) : rows.OrderByDescending(r => r.code_key), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// 各檢查類別與使用之欄位數(vw_code_type_check)，keyword 比對類別；T 為呼叫端指名之檢視
        /// </summary>
        public Task<List<vw_code_type_checkViewModel>> QueryAsync<T>(int pageSize, int pageNumber, bool order_type, string keyword)
        {
            IQueryable<vw_code_type_checkViewModel> rows = db.Set<vw_code_type_check>().AsNoTracking().Select(Projection<vw_code_type_check, vw_code_type_checkViewModel>());
            if (!string.IsNullOrEmpty(keyword))
            {
                // Contains gives a substring match on code_type; a null or empty keyword leaves
                // all categories.
                rows = rows.Where(r => r.code_type.Contains(keyword));
            }
            return PageAsync(order_type ? rows.OrderBy(r => r.code_type) : rows.OrderByDescending(r => r.code_type), pageSize, pageNumber, order_type);
        }
    }
}
