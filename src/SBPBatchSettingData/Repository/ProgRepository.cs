/*
 * Reads database program objects and their creation statements from views, using the same type as
 * both entity and view model. It also lists object types and joins every creation statement for
 * one schema-qualified name into a single text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料庫之程式物件(函式、程序、檢視)與其建立敘述
    /// </summary>
    public class ProgRepository : Repository<vw_object_list_ext, vw_object_list_ext>
    {
        /// <summary>
        /// Passes fixed values to the base constructor rather than taking a user name, repository
        /// name and action from the caller.
        /// </summary>
        public ProgRepository(CommSBPEntities db)
            : base(db, "sys", "Prog", "")
        {
        }

        /// <summary>
        /// 程式物件類型
        /// </summary>
        public Task<List<vw_object_type_list_ext>> QueryAsync(int pageSize, int pageNumber, Expression<Func<vw_object_type_list_ext, bool>> filter, bool order_type)
        {
            IQueryable<vw_object_type_list_ext> types = db.Set<vw_object_type_list_ext>().AsNoTracking().Where(filter.Expand());
            // Sorts by type here, ascending when order_type is true and descending otherwise,
            // before passing the ordered query and the same flag to PageAsync.
            return PageAsync(order_type ? types.OrderBy(t => t.type) : types.OrderByDescending(t => t.type), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// 程式物件之建立敘述(同名多載者依序串接)
        /// </summary>
        public async Task<string> Get_sql_statementAsync(string schemaname, string name)
        {
            // Collects the object rows whose schema and name both match. Overloads share one name,
            // so several rows can come back.
            List<vw_object_list_ext> rows = await QueryAsync(0, 0, p => p.schemaname == schemaname && p.name == name);
            // Joins their create_sql texts with newlines. No match gives an empty string.
            return string.Join(Environment.NewLine, rows.Select(r => r.create_sql));
        }
    }
}
