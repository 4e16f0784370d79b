/*
 * Maintains column definitions for custom tables and generates the SQL text around them. Queries
 * can target either the defined columns or the catalog column view; both are fetched whole, then
 * sorted by column_id and paged in memory. Renumbering methods shift column_id or col_index to
 * open a slot before updating a column, and InsertColumnAsync appends standard columns from a code
 * type. The remaining methods return INSERT/UPDATE scripts or ALTER TABLE text without running
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 自訂資料表之欄位定義(tb_table_detail)、資料庫目錄之欄位，及增刪改欄位之 SQL
    /// </summary>
    public class TableDetailRepository : Repository<tb_table_detail, table_detailViewModel>
    {
        public TableDetailRepository(CommSBPEntities db)
            : base(db, System.Web.HttpContext.Current?.User?.Identity?.Name, "TableDetail", null)
        {
        }

        private IQueryable<T> Source<T>() where T : class
        {
            // The view model goes through this repository's View; any other type is read untracked
            // straight from its entity set.
            return typeof(T) == typeof(table_detailViewModel) ? (IQueryable<T>)View() : db.Set<T>().AsNoTracking();
        }

        /// <summary>
        /// 欄位定義(table_detailViewModel)或目錄欄位(vw_table_view_column_list_ext)，依欄位順序(column_id)分頁
        /// </summary>
        public async Task<List<T>> QueryAsync<T>(int pageSize, int pageNumber, Expression<Func<T, bool>> filter, bool order_type) where T : class
        {
            // PageAsync gets size and number 0; the real paging happens below on the returned
            // list.
            List<T> rows = await PageAsync(Source<T>().Where(filter.Expand()), 0, 0, order_type);
            // T must expose a public column_id property; otherwise GetProperty returns null and
            // GetValue throws.
            PropertyInfo column_id = typeof(T).GetProperty("column_id");
            IEnumerable<T> sorted = order_type ? rows.OrderBy(r => column_id.GetValue(r)) : rows.OrderByDescending(r => column_id.GetValue(r));
            // Example: pageSize 10 and pageNumber 3 skip 20 rows and take 10. A pageNumber of 0 or
            // less acts as 1, and a pageSize of 0 or less returns every row.
            return (pageSize > 0 ? sorted.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize) : sorted).ToList();
        }

        /// <summary>
        /// is_filter 為 true 時限 schemaname.tablename 之欄位
        /// </summary>
        public Task<List<T>> QueryAsync<T>(int pageSize, int pageNumber, Expression<Func<T, bool>> filter, string schemaname, string tablename, bool is_filter, bool order_type) where T : table_detailViewModel
        {
            Expression<Func<T, bool>> where = filter;
            if (is_filter)
            {
                where = PredicateBuilder.New<T>(filter).And(p => p.schemaname == schemaname && p.tablename == tablename);
            }
            // Resolves to the four-argument overload, so the in-memory column_id ordering applies
            // here too.
            return QueryAsync(pageSize, pageNumber, where, order_type);
        }

        public async Task<vw_table_view_column_list_ext> SingleOrDefaultAsync(Expression<Func<vw_table_view_column_list_ext, bool>> filter)
        {
            // SingleOrDefault runs on the fetched list: it gives null for no match and throws
            // InvalidOperationException for more than one.
            return (await PageAsync(db.Set<vw_table_view_column_list_ext>().AsNoTracking().Where(filter.Expand()), 0, 0, true)).SingleOrDefault();
        }

        public async Task SaveAsync()
        {
            await SaveAsync("新增");
            if (!DidError)
            {
                // On success Message is reset to null, whatever the base save left there; on
                // failure it stays along with ErrorMessage.
                Message = null;
            }
        }

        /// <summary>
        /// 新增多筆欄位定義
        /// </summary>
        public async Task InsertTableAsync(IEnumerable<table_detailViewModel> models)
        {
            foreach (table_detailViewModel model in models)
            {
                Insert(model);
            }
        }

        /// <summary>
        /// 更新欄位並將同表欄位順序大於等於此欄位者各加一(插入欄位位置)
        /// </summary>
        public async Task IncColumnidAsync(table_detailViewModel model)
        {
            // Tracked query, so the increments below are written when the context saves. Example:
            // with columns at 1, 2 and 3 and a model at 2, the others' 2 and 3 become 3 and 4. The
            // model's own row is excluded by name.
            foreach (tb_table_detail d in db.Set<tb_table_detail>().Where(d => d.schemaname == model.schemaname && d.tablename == model.tablename && d.columnname != model.columnname && d.column_id >= model.column_id).ToList())
            {
                d.column_id++;
            }
            // The model itself is updated after the shift and keeps the column_id it carries.
            Update(model);
        }

        /// <summary>
        /// 更新欄位並將同表索引順序大於等於此欄位者各加一
        /// </summary>
        public async Task IncColIndexAsync(table_detailViewModel model)
        {
            // Same shift as IncColumnidAsync, applied to col_index: rows at or above the model's
            // index move up one.
            foreach (tb_table_detail d in db.Set<tb_table_detail>().Where(d => d.schemaname == model.schemaname && d.tablename == model.tablename && d.columnname != model.columnname && d.col_index >= model.col_index).ToList())
            {
                d.col_index++;
            }
            Update(model);
        }

        /// <summary>
        /// 於資料表最後加入代碼類別中之標準欄位(代碼為欄位名稱，說明為「中文名稱|資料型態」)，已有者略過
        /// </summary>
        public async Task InsertColumnAsync(string schemaname, string tablename, string code_type)
        {
            List<tb_table_detail> details = db.Set<tb_table_detail>().AsNoTracking().Where(d => d.schemaname == schemaname && d.tablename == tablename).ToList();
            // Numbering continues after the current maximum: a maximum of 5 gives new columns 6, 7
            // and so on, and an empty table starts at 1.
            int column_id = details.Select(d => d.column_id).DefaultIfEmpty(0).Max();
            foreach (codeViewModel code in await CodesAsync(code_type))
            {
                // Skips codes whose code_no is already a column name in the stored definitions
                // read above.
                if (details.Any(d => d.columnname == code.code_no))
                {
                    continue;
                }
                // Example: the description "Amount|numeric(12,2)" gives name Amount and type
                // numeric(12,2). With no '|' the whole text is the name and varchar(50) is used,
                // and a null description gives an empty name.
                string[] desc = (code.code_desc ?? "").Split('|');
                Insert(new table_detailViewModel
                {
                    schemaname = schemaname, tablename = tablename, columnname = code.code_no, columncname = desc[0],
                    data_type = desc.Length > 1 ? desc[1] : "varchar(50)", is_nullable = "YES", column_id = ++column_id
                });
            }
        }

        /// <summary>
        /// 資料表定義與其全部欄位定義之 INSERT 敘述
        /// </summary>
        public async Task<string> get_table_insert_sqlAsync(string schemaname, string tablename)
        {
            return await TableSql(schemaname, tablename, true);
        }

        /// <summary>
        /// 資料表定義與其全部欄位定義之 UPDATE 敘述
        /// </summary>
        public async Task<string> get_table_update_sqlAsync(string schemaname, string tablename)
        {
            return await TableSql(schemaname, tablename, false);
        }

        private async Task<string> TableSql(string schemaname, string tablename, bool insert)
        {
            TableRepository table = new TableRepository(db);
            // The first line is the table-level statement from TableRepository. Each column then
            // adds one from this repository's own Get_insert_sqlAsync or Get_update_sqlAsync, in
            // column_id order.
            List<string> lines = new List<string> { insert ? await table.Get_insert_sqlAsync(schemaname, tablename) : await table.Get_update_sqlAsync(schemaname, tablename) };
            foreach (string columnname in db.Set<tb_table_detail>().AsNoTracking().Where(d => d.schemaname == schemaname && d.tablename == tablename).OrderBy(d => d.column_id).Select(d => d.columnname).ToList())
            {
                lines.Add(insert ? await Get_insert_sqlAsync(schemaname, tablename, columnname) : await Get_update_sqlAsync(schemaname, tablename, columnname));
            }
            // Null statements are dropped, so an error is raised only when neither the table nor
            // any column produced text.
            lines.RemoveAll(l => l == null);
            if (lines.Count == 0)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return null;
            }
            return string.Join("\n", lines);
        }

        public string get_drop_column_sql(string schemaname, string tablename, string columnname)
        {
            return string.Format("ALTER TABLE {0} DROP COLUMN {1};", TableRepository.Name(schemaname, tablename), TableRepository.Ident(columnname));
        }

        /// <summary>
        /// 變更欄位型態、可否空值與預設值(預設值空白為移除)
        /// </summary>
        public string get_change_column_sql(string schemaname, string tablename, string columnname, string data_type, string is_nullable, string default_value)
        {
            string column = TableRepository.Ident(columnname);
            // data_type and default_value are inserted verbatim, so a text default must already
            // carry its quotes. IsNotNull picks SET or DROP NOT NULL, and an empty default gives
            // DROP DEFAULT.
            return string.Format("ALTER TABLE {0} ALTER COLUMN {1} TYPE {2}, ALTER COLUMN {1} {3} NOT NULL, ALTER COLUMN {1} {4};",
                TableRepository.Name(schemaname, tablename), column, data_type, TableRepository.IsNotNull(is_nullable) ? "SET" : "DROP",
                string.IsNullOrEmpty(default_value) ? "DROP DEFAULT" : "SET DEFAULT " + default_value);
        }

        /// <summary>
        /// 新增欄位，中文名稱與說明寫入欄位註解
        /// </summary>
        public string fn_gen_add_column_sql(string schemaname, string tablename, string columnname, string data_type, string is_nullable, string default_value, string columncname, string memo)
        {
            string name = TableRepository.Name(schemaname, tablename);
            string column = TableRepository.Ident(columnname);
            // NOT NULL and DEFAULT are appended only when asked for; otherwise the clause is just
            // the name and type.
            string sql = string.Format("ALTER TABLE {0} ADD COLUMN {1} {2}{3}{4};", name, column, data_type,
                TableRepository.IsNotNull(is_nullable) ? " NOT NULL" : "", string.IsNullOrEmpty(default_value) ? "" : " DEFAULT " + default_value);
            // Example: name "Amount" and memo "in cents" give "Amount in cents"; when both are
            // empty, no COMMENT statement is added.
            string comment = string.Join(" ", new[] { columncname, memo }.Where(s => !string.IsNullOrEmpty(s)));
            return comment == "" ? sql : sql + string.Format("\nCOMMENT ON COLUMN {0}.{1} IS {2};", name, column, TableRepository.Literal(comment));
        }
    }
}
