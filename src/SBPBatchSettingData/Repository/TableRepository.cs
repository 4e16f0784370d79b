/*
 * Keeps table definitions, which are header rows in tb_table_list and column rows in
 * tb_table_detail. It turns them, or the live column list read from the database catalog views,
 * into PostgreSQL statement text. Catalog queries filter views and leave paging to the base
 * PageAsync. Definition methods copy and delete definitions, build CREATE TABLE plus COMMENT ON
 * text, and can run that text on the context's connection. Catalog generators go through
 * CatalogColumns, which sets DidError and ErrorMessage when no columns are found, and Done, which
 * sets Message. Callers check DidError or a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 自訂資料表定義(tb_table_list)、資料庫目錄之資料表清單與外鍵，及依定義或目錄產生之 SQL
    /// </summary>
    public class TableRepository : Repository<tb_table_list, table_listViewModel>
    {
        /// <summary>
        /// Passes the current web user's name to the base; outside an HTTP request
        /// HttpContext.Current is null, so the name passed is null.
        /// </summary>
        public TableRepository(CommSBPEntities db)
            : base(db, System.Web.HttpContext.Current?.User?.Identity?.Name, "Table", null)
        {
        }

        #region 目錄查詢
        /// <summary>
        /// Each catalog query reads its view without change tracking. LinqKit's Expand first
        /// inlines any invoked sub-expressions in the filter so EF can translate it. Paging and
        /// ordering are left to PageAsync.
        /// </summary>
        public Task<List<vw_table_list_ext>> QueryAsync(int pageSize, int pageNumber, Expression<Func<vw_table_list_ext, bool>> filter, bool order_type)
        {
            return PageAsync(db.Set<vw_table_list_ext>().AsNoTracking().Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        public Task<List<vw_table_fk_relation>> QueryAsync(int pageSize, int pageNumber, Expression<Func<vw_table_fk_relation, bool>> filter, bool order_type)
        {
            return PageAsync(db.Set<vw_table_fk_relation>().AsNoTracking().Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        public Task<List<vw_table_column_fk_relation>> QueryAsync(int pageSize, int pageNumber, Expression<Func<vw_table_column_fk_relation, bool>> filter, bool order_type)
        {
            return PageAsync(db.Set<vw_table_column_fk_relation>().AsNoTracking().Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// Runs the filtered query through PageAsync with 0 for size and number, then takes one
        /// row. LINQ's SingleOrDefault gives null when nothing matches and throws when more than
        /// one row comes back.
        /// </summary>
        public async Task<vw_table_list_ext> SingleOrDefaultAsync(Expression<Func<vw_table_list_ext, bool>> filter)
        {
            return (await PageAsync(db.Set<vw_table_list_ext>().AsNoTracking().Where(filter.Expand()), 0, 0, true)).SingleOrDefault();
        }

        public async Task<vw_table_create_ext_sql> SingleOrDefaultAsync(Expression<Func<vw_table_create_ext_sql, bool>> filter)
        {
            return (await PageAsync(db.Set<vw_table_create_ext_sql>().AsNoTracking().Where(filter.Expand()), 0, 0, true)).SingleOrDefault();
        }
        #endregion

        #region 定義之複製與刪除
        /// <summary>
        /// 複製資料表定義與其欄位定義為另一資料表
        /// </summary>
        public async Task<table_listViewModel> CopyAsync(string src_schemaname, string src_tablename, string to_schemaname, string to_tablename, string to_tablecname, string to_file_group)
        {
            // The source header is read through View() and reused as the new row by overwriting
            // its key and name fields. If no header matches, the method stops before anything is
            // staged.
            table_listViewModel model = View().SingleOrDefault(t => t.schemaname == src_schemaname && t.tablename == src_tablename);
            if (model == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return null;
            }
            model.schemaname = to_schemaname;
            model.tablename = to_tablename;
            model.tablecname = to_tablecname;
            Insert(model);
            // Detail rows come from Details, which reads without tracking. The same instances can
            // therefore be re-keyed and added as new rows instead of being tracked as changes to
            // the originals. Each row is stamped with the current user and time.
            foreach (tb_table_detail detail in Details(src_schemaname, src_tablename))
            {
                detail.schemaname = to_schemaname;
                detail.tablename = to_tablename;
                detail.creator = loginUserName;
                detail.create_time = DateTime.Now;
                db.Set<tb_table_detail>().Add(detail);
            }
            // One SaveAsync covers the staged header and every detail row. Failure is reported by
            // returning null when DidError is set after the save.
            await SaveAsync(string.Format("複製{0}.{1}", src_schemaname, src_tablename));
            return DidError ? null : model;
        }

        /// <summary>
        /// 刪除資料表之全部欄位定義
        /// </summary>
        public async Task DeleteDetailAsync(string schemaname, string tablename)
        {
            // All matching rows are loaded and removed in one save. When the table has no detail
            // rows, nothing is removed but the save still runs.
            db.Set<tb_table_detail>().RemoveRange(db.Set<tb_table_detail>().Where(d => d.schemaname == schemaname && d.tablename == tablename).ToList());
            await SaveAsync(string.Format("刪除{0}.{1}明細", schemaname, tablename));
        }
        #endregion

        #region SQL 組字
        /// <summary>
        /// 識別字：小寫英數底線原樣，其餘加雙引號
        /// </summary>
        internal static string Ident(string name)
        {
            // A bare name must start with a lower-case letter or underscore, so order_no stays
            // order_no. Anything else is quoted with inner quotes doubled: OrderNo becomes
            // "OrderNo" and 1st becomes "1st". A null name is treated as empty and so comes out
            // quoted.
            return Regex.IsMatch(name ?? "", "^[a-z_][a-z0-9_]*$") ? name : "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        internal static string Name(string schemaname, string tablename)
        {
            // Schema and table are quoted separately, e.g. public and Orders give public."Orders".
            return Ident(schemaname) + "." + Ident(tablename);
        }

        internal static string Literal(string text)
        {
            // Wraps text in single quotes and doubles the quotes inside, e.g. O'Neil becomes
            // 'O''Neil'.
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// 代碼鍵(如 042|M)之代碼
        /// </summary>
        internal static string CodeNo(string code_key)
        {
            // Takes the text after the last '|' and upper-cases it. A key without '|' is used
            // whole, so m and 042|m both give M. Null gives a code that matches no case.
            return (code_key ?? "").Split('|').Last().ToUpperInvariant();
        }

        internal static bool IsNotNull(string is_nullable)
        {
            // Only N, NO, 0 and FALSE, after trimming and upper-casing, mean not nullable. Null,
            // YES or any other text means the column allows nulls.
            return new[] { "N", "NO", "0", "FALSE" }.Contains((is_nullable ?? "").Trim().ToUpperInvariant());
        }

        /// <summary>
        /// 資料庫目錄中資料表之欄位，依欄位順序
        /// </summary>
        internal static List<vw_table_view_column_list_ext> Columns(CommSBPEntities db, string schemaname, string tablename)
        {
            // Ordered by column_id so every generated column list follows the table's column
            // order.
            return db.Set<vw_table_view_column_list_ext>().AsNoTracking().Where(c => c.schemaname == schemaname && c.tablename == tablename).OrderBy(c => c.column_id).ToList();
        }

        /// <summary>
        /// 由來源查詢寫入目的資料表：匯入方式 M 合併(依主鍵更新或新增)，D、T 先刪除全部再新增，其餘(A)新增
        /// </summary>
        internal static string MergeSql(string target, List<vw_table_view_column_list_ext> columns, string source, string import_mode_key)
        {
            // The same name list serves as both the INSERT target list and the SELECT list, so the
            // source must expose columns with the same names.
            string names = string.Join(", ", columns.Select(c => Ident(c.columnname)));
            string insert = string.Format("INSERT INTO {0} ({1})\nSELECT {1}\nFROM {2}", target, names, source);
            string[] pk = columns.Where(c => c.is_pk != 0).Select(c => Ident(c.columnname)).ToArray();
            switch (CodeNo(import_mode_key))
            {
                // Mode M upserts on the key columns. On a conflict, every non-key column is
                // updated from EXCLUDED, or the row is skipped with DO NOTHING when all columns
                // are keys. Example: key id and column name give ON CONFLICT (id) DO UPDATE SET
                // name = EXCLUDED.name; with no key columns, a plain insert is produced.
                case "M":
                    string[] others = columns.Where(c => c.is_pk == 0).Select(c => Ident(c.columnname)).ToArray();
                    if (pk.Length == 0)
                    {
                        return insert + ";";
                    }
                    return insert + string.Format("\nON CONFLICT ({0}) DO {1};", string.Join(", ", pk),
                        others.Length == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", others.Select(c => c + " = EXCLUDED." + c)));
                // D and T empty the whole target with DELETE before inserting. The two statements
                // are joined by a newline, each ending in a semicolon.
                case "D":
                case "T":
                    return string.Format("DELETE FROM {0};\n", target) + insert + ";";
                // Any other code, including an empty one, appends rows and leaves existing data
                // untouched.
                default:
                    return insert + ";";
            }
        }

        private List<tb_table_detail> Details(string schemaname, string tablename)
        {
            // Ordered by column_id, so CREATE TABLE lines and copied details keep the defined
            // column order.
            return db.Set<tb_table_detail>().AsNoTracking().Where(d => d.schemaname == schemaname && d.tablename == tablename).OrderBy(d => d.column_id).ToList();
        }

        private List<vw_table_view_column_list_ext> CatalogColumns(string schemaname, string tablename)
        {
            // Shared guard for the catalog generators. An empty list means the table or view is
            // not in the catalog, and the error is recorded here, so callers only return null.
            List<vw_table_view_column_list_ext> columns = Columns(db, schemaname, tablename);
            if (columns.Count == 0)
            {
                DidError = true;
                ErrorMessage = string.Format("資料庫查無{0}.{1}資料表", schemaname, tablename);
            }
            return columns;
        }

        private string Done(string schemaname, string tablename, string sql)
        {
            // Only the catalog generators call this; the definition-based methods leave Message
            // unchanged.
            Message = string.Format("產生{0}.{1}語法成功", schemaname, tablename);
            return sql;
        }
        #endregion

        #region 依定義產生、執行
        /// <summary>
        /// 依欄位定義產生 CREATE TABLE(含主鍵與中文名稱註解)；無定義時為空字串(PostgreSQL 無檔案群組，filegroup 不使用)
        /// </summary>
        public async Task<string> gen_create_table_sqlAsync(string schemaname, string tablename, string filegroup)
        {
            // With no column definitions, the result is an empty string.
            // gen_recreate_table_sqlAsync and exec_create_tableAsync test for that.
            List<tb_table_detail> details = Details(schemaname, tablename);
            if (details.Count == 0)
            {
                return "";
            }
            string name = Name(schemaname, tablename);
            // Each line is the quoted name, then data_type as stored, NOT NULL for key or
            // non-nullable columns, then default_value verbatim. Example: id, integer, key,
            // default 0 gives "    id integer NOT NULL DEFAULT 0".
            List<string> lines = details.Select(d => "    " + Ident(d.columnname) + " " + d.data_type
                + (d.is_pk != 0 || IsNotNull(d.is_nullable) ? " NOT NULL" : "")
                + (string.IsNullOrEmpty(d.default_value) ? "" : " DEFAULT " + d.default_value)).ToList();
            string[] pk = details.Where(d => d.is_pk != 0).Select(d => Ident(d.columnname)).ToArray();
            if (pk.Length > 0)
            {
                // Key columns become one named constraint, pk_ plus the table name passed through
                // Ident. Example: table orders with key id gives CONSTRAINT pk_orders PRIMARY KEY
                // (id).
                lines.Add(string.Format("    CONSTRAINT {0} PRIMARY KEY ({1})", Ident("pk_" + tablename), string.Join(", ", pk)));
            }
            string sql = string.Format("CREATE TABLE {0} (\n{1}\n);", name, string.Join(",\n", lines));
            // COMMENT ON statements are appended on new lines, so the returned text can hold
            // several statements.
            return sql + CommentSql(schemaname, tablename, details);
        }

        private string CommentSql(string schemaname, string tablename, IEnumerable<tb_table_detail> details)
        {
            string name = Name(schemaname, tablename);
            // The table comment comes from the header row. SingleOrDefault throws if two headers
            // share this schema and name. A missing header or empty Chinese name only drops the
            // table comment.
            tb_table_list table = db.Set<tb_table_list>().AsNoTracking().SingleOrDefault(t => t.schemaname == schemaname && t.tablename == tablename);
            string sql = "";
            if (table != null && !string.IsNullOrEmpty(table.tablecname))
            {
                sql += string.Format("\nCOMMENT ON TABLE {0} IS {1};", name, Literal(table.tablecname));
            }
            // Columns without a Chinese name are skipped. The result is empty when nothing has a
            // name, which update_table_cht_nameAsync tests before executing.
            foreach (tb_table_detail d in details.Where(d => !string.IsNullOrEmpty(d.columncname)))
            {
                sql += string.Format("\nCOMMENT ON COLUMN {0}.{1} IS {2};", name, Ident(d.columnname), Literal(d.columncname));
            }
            return sql;
        }

        /// <summary>
        /// 先刪除再依定義建立
        /// </summary>
        public async Task<string> gen_recreate_table_sqlAsync(string schemaname, string tablename, string filegroup)
        {
            string create = await gen_create_table_sqlAsync(schemaname, tablename, filegroup);
            // DROP TABLE IF EXISTS is prepended only when a CREATE follows, so an empty definition
            // gives an empty script rather than a lone DROP.
            return create == "" ? "" : string.Format("DROP TABLE IF EXISTS {0};\n", Name(schemaname, tablename)) + create;
        }

        private void Execute(string sql)
        {
            try
            {
                // Braces are doubled because ExecuteSqlRaw formats the text with {n} parameter
                // placeholders. A single brace in a default value or comment would otherwise fail
                // formatting. Exceptions are caught and stored in DidError and ErrorMessage rather
                // than thrown.
                db.Database.ExecuteSqlRaw(sql.Replace("{", "{{").Replace("}", "}}"));
            }
            catch (Exception ex)
            {
                DidError = true;
                ErrorMessage = SBPUTIL.util.GetException(ex);
            }
        }

        /// <summary>
        /// 於資料庫執行依定義產生之 CREATE TABLE
        /// </summary>
        public async Task exec_create_tableAsync(string schemaname, string tablename, string filegroup)
        {
            string sql = await gen_create_table_sqlAsync(schemaname, tablename, filegroup);
            // An empty script means no column definitions; this is reported as an error instead of
            // running nothing.
            if (sql == "")
            {
                DidError = true;
                ErrorMessage = string.Format("查無{0}.{1}之欄位定義", schemaname, tablename);
                return;
            }
            Execute(sql);
        }

        /// <summary>
        /// 將定義之中文名稱寫入資料庫之資料表、欄位註解
        /// </summary>
        public async Task update_table_cht_nameAsync(string schemaname, string tablename)
        {
            // The database's current column names are gathered first. An empty set means the table
            // does not exist there.
            HashSet<string> existing = new HashSet<string>(Columns(db, schemaname, tablename).Select(c => c.columnname));
            if (existing.Count == 0)
            {
                DidError = true;
                ErrorMessage = string.Format("資料庫查無{0}.{1}資料表", schemaname, tablename);
                return;
            }
            // Only defined columns that exist in the database get COMMENT ON COLUMN, so a
            // definition ahead of the real table does not make the statement fail. The table
            // comment is still included.
            string sql = CommentSql(schemaname, tablename, Details(schemaname, tablename).Where(d => existing.Contains(d.columnname)));
            if (sql != "")
            {
                Execute(sql);
            }
        }
        #endregion

        #region 依目錄產生
        /// <summary>
        /// 匯出資料表至檔案之 COPY：file_format_key 為 C 時 CSV(含標題)，其餘為文字；keep_days 大於 0 時僅匯出 last_data_column_name 在保留天數內之資料
        /// </summary>
        public async Task<string> gen_export_to_file_sqlAsync(string schemaname, string tablename, string field_terminator, string file_format_key, string table_alias, string src_export_type_key,
            string where_condition = "", string last_data_type_key = "009|ALL", string last_data_column_name = "", string exec_group = "", short keep_days = 0)
        {
            // Returns null when the table is not in the catalog; the error is already set by
            // CatalogColumns.
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // The alias, default tb, qualifies every selected column and the retention filter.
            string alias = string.IsNullOrEmpty(table_alias) ? "tb" : table_alias;
            List<string> conditions = new List<string>();
            if (!string.IsNullOrEmpty(where_condition))
            {
                // The caller's condition is parenthesised, so an OR inside it cannot bind across
                // the AND with the retention filter.
                conditions.Add("(" + where_condition + ")");
            }
            if (keep_days > 0 && !string.IsNullOrEmpty(last_data_column_name))
            {
                // Example: keep_days 7 and column txn_date give tb.txn_date >= current_date - 7.
                // With keep_days 0 or no column name, no date filter is added.
                conditions.Add(string.Format("{0}.{1} >= current_date - {2}", alias, Ident(last_data_column_name), keep_days));
            }
            string select = string.Format("SELECT {0} FROM {1} {2}{3}", string.Join(", ", columns.Select(c => alias + "." + Ident(c.columnname))),
                Name(schemaname, tablename), alias, conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions));
            // Code C gives CSV with a header row, and any other code gives PostgreSQL text format.
            // The terminator goes into DELIMITER as a quoted literal, and rows go to STDOUT for
            // the client to read.
            string format = CodeNo(file_format_key) == "C" ? "FORMAT csv, HEADER true" : "FORMAT text";
            return Done(schemaname, tablename, string.Format("COPY ({0}) TO STDOUT WITH ({1}, DELIMITER {2});", select, format, Literal(field_terminator)));
        }

        private static string TempName(string tablename)
        {
            // The name has no schema prefix and is quoted as one identifier, e.g. orders gives
            // tmp_orders and Orders gives "tmp_Orders".
            return Ident("tmp_" + tablename);
        }

        /// <summary>
        /// 與資料表同欄位之暫存表(tmp_資料表名稱)
        /// </summary>
        public async Task<string> gen_create_temp_table_sqlAsync(string schemaname, string tablename)
        {
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // Only names and catalog data types are copied, with no keys, NOT NULL or defaults.
            // Constraints therefore apply only when rows are merged into the real table.
            return Done(schemaname, tablename, string.Format("CREATE TEMP TABLE {0} (\n{1}\n);", TempName(tablename),
                string.Join(",\n", columns.Select(c => "    " + Ident(c.columnname) + " " + c.data_type))));
        }

        /// <summary>
        /// 暫存表(tmp_資料表名稱)寫入資料表
        /// </summary>
        public async Task<string> gen_merge_sqlAsync(string schemaname, string tablename, string import_mode_key)
        {
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // Reads from the unqualified tmp_ table, so it must already exist and be filled in the
            // same session, since PostgreSQL temp tables are session-local.
            return Done(schemaname, tablename, MergeSql(Name(schemaname, tablename), columns, TempName(tablename), import_mode_key));
        }

        /// <summary>
        /// 檔案載入暫存表(COPY FROM STDIN)後寫入資料表
        /// </summary>
        public async Task<string> gen_file_merge_sqlAsync(string schemaname, string tablename, string import_mode_key, string file_format_key)
        {
            // The steps run in order: create the temp table, COPY the file into it, merge into the
            // real table, drop the temp table. All four must run on one connection, and the client
            // supplies the file data at the COPY FROM STDIN step.
            string create = await gen_create_temp_table_sqlAsync(schemaname, tablename);
            if (create == null)
            {
                return null;
            }
            // The create step has already confirmed the table exists, so the columns are read
            // again with Columns and no second error check.
            List<vw_table_view_column_list_ext> columns = Columns(db, schemaname, tablename);
            // No DELIMITER is given here, so PostgreSQL's default for the format applies: tab for
            // text, comma for CSV.
            string format = CodeNo(file_format_key) == "C" ? "FORMAT csv, HEADER true" : "FORMAT text";
            return Done(schemaname, tablename, string.Join("\n", create,
                string.Format("COPY {0} ({1}) FROM STDIN WITH ({2});", TempName(tablename), string.Join(", ", columns.Select(c => Ident(c.columnname))), format),
                MergeSql(Name(schemaname, tablename), columns, TempName(tablename), import_mode_key),
                string.Format("DROP TABLE {0};", TempName(tablename))));
        }

        /// <summary>
        /// 產生資料表各筆資料之 INSERT 敘述的查詢；show_identity 為 false 時略過序號(nextval)欄位
        /// </summary>
        public async Task<string> gen_insert_value_sqlAsync(string schemaname, string tablename, bool? show_identity)
        {
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // Null and false both drop columns whose default starts with nextval(, so the sequence
            // numbers those rows when the output is replayed.
            if (show_identity != true)
            {
                columns = columns.Where(c => c.default_value == null || !c.default_value.StartsWith("nextval(")).ToList();
            }
            string name = Name(schemaname, tablename);
            // Produces a query, not the inserts. Run against the table, it returns one INSERT text
            // per row, and quote_nullable renders each value as a quoted literal or NULL. Example,
            // columns id and name: SELECT 'INSERT INTO public.t (id, name) VALUES (' ||
            // quote_nullable(id) || ', ' || quote_nullable(name) || ');'.
            return Done(schemaname, tablename, string.Format("SELECT 'INSERT INTO {0} ({1}) VALUES (' || {2} || ');' AS sql_statement\nFROM {0};",
                name, string.Join(", ", columns.Select(c => Ident(c.columnname))), string.Join(" || ', ' || ", columns.Select(c => "quote_nullable(" + Ident(c.columnname) + ")"))));
        }

        /// <summary>
        /// 產生資料表各筆資料之 UPDATE 敘述(依主鍵)的查詢
        /// </summary>
        public async Task<string> gen_update_value_sqlAsync(string schemaname, string tablename)
        {
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // Each generated UPDATE targets its row by key, so a table without key columns is an
            // error and returns null.
            if (!columns.Any(c => c.is_pk != 0))
            {
                DidError = true;
                ErrorMessage = string.Format("{0}.{1}無主鍵欄位", schemaname, tablename);
                return null;
            }
            // Each column becomes an expression yielding text such as name = 'abc'. The
            // identifier's single quotes are doubled for its place inside the string literal.
            Func<vw_table_view_column_list_ext, string> assign = c => string.Format("'{0} = ' || quote_nullable({0})", Ident(c.columnname).Replace("'", "''"));
            string name = Name(schemaname, tablename);
            // Non-key columns are joined with commas for SET, and key columns with AND for WHERE.
            // When every column is a key, DefaultIfEmpty supplies '' so SET is followed by
            // nothing. Example, key id and column name: a row gives UPDATE public.t SET name = 'x'
            // WHERE id = '1';.
            return Done(schemaname, tablename, string.Format("SELECT 'UPDATE {0} SET ' || {1} || ' WHERE ' || {2} || ';' AS sql_statement\nFROM {0};", name,
                string.Join(" || ', ' || ", columns.Where(c => c.is_pk == 0).Select(assign).DefaultIfEmpty("''")),
                string.Join(" || ' AND ' || ", columns.Where(c => c.is_pk != 0).Select(assign))));
        }

        /// <summary>
        /// SELECT 敘述；lang_flag 為 c 時欄位以中文名稱為別名
        /// </summary>
        public async Task<string> gen_select_sqlAsync(string schemaname, string tablename, string lang_flag, string table_alias)
        {
            List<vw_table_view_column_list_ext> columns = CatalogColumns(schemaname, tablename);
            if (columns.Count == 0)
            {
                return null;
            }
            // With an alias, each column gets the alias. prefix and the alias follows the table
            // name; without one, bare names are used.
            string prefix = string.IsNullOrEmpty(table_alias) ? "" : table_alias + ".";
            // lang_flag c or C gives each column that has a Chinese name an AS alias in double
            // quotes, inner quotes doubled. Columns without one keep their plain name.
            bool chinese = string.Equals(lang_flag, "c", StringComparison.OrdinalIgnoreCase);
            return Done(schemaname, tablename, string.Format("SELECT {0}\nFROM {1}{2};",
                string.Join(",\n       ", columns.Select(c => prefix + Ident(c.columnname) + (chinese && !string.IsNullOrEmpty(c.columncname) ? " AS \"" + c.columncname.Replace("\"", "\"\"") + "\"" : ""))),
                Name(schemaname, tablename), string.IsNullOrEmpty(table_alias) ? "" : " " + table_alias));
        }
        #endregion
    }
}
