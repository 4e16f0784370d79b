/*
 * Generic base for table repositories. Reads go through View, an IQueryable of view models that by
 * default is a reflection-built projection copying same-named properties from TEntity; results are
 * filtered, ordered by primary key and paged. Writes copy view-model properties onto entities on
 * the shared context and wait for SaveAsync. SaveAsync saves in two passes so it can build
 * tb_audit_logger rows from the change tracker between them, and it copies values set during the
 * save back into inserted view models. Key-based helpers rebuild INSERT and UPDATE text for a
 * stored row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 各資料表共用之存取：實體 TEntity 與檢視模型 TViewModel 以屬性名稱對應。
    /// 資料庫存取一律同步呼叫：Mono 上 EF Core 之非同步連線(DbConnectionExtensions)因 ValueTask 型別不一致而失敗。
    /// </summary>
    public class Repository<TEntity, TViewModel>
        where TEntity : class, new()
        where TViewModel : class, new()
    {
        /// <summary>
        /// Shared with derived repositories. Close disposes it, after which no method of this
        /// instance can use the database.
        /// </summary>
        protected CommSBPEntities db;
        public string loginUserName;
        protected string repository_name;
        protected string action;
        /// <summary>
        /// Set by PageAsync, CodesAsync and SingleOrDefault, and read back through GetTotalRows. It
        /// holds the count taken before paging, so it reflects the whole filtered result.
        /// </summary>
        private int totalRows;
        /// <summary>
        /// Pairs each entity queued by Insert with the caller's view model, so SaveAsync can copy
        /// the entity's saved values back into the model. It is cleared after each successful save.
        /// </summary>
        private readonly List<KeyValuePair<TEntity, TViewModel>> added = new List<KeyValuePair<TEntity, TViewModel>>();

        /// <summary>
        /// Nothing in this class resets the flag to false. Once it is set, every later SaveAsync on
        /// the instance returns without saving.
        /// </summary>
        public bool DidError { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }

        public Repository(CommSBPEntities db, string loginUserName, string repository_name, string action)
        {
            this.db = db;
            this.loginUserName = loginUserName;
            this.repository_name = repository_name;
            this.action = action;
        }

        public void Close()
        {
            db.Dispose();
        }

        public int GetTotalRows()
        {
            return totalRows;
        }

        /// <summary>
        /// 資料來源；需要關聯顯示欄位之資料表覆寫此查詢
        /// </summary>
        protected virtual IQueryable<TViewModel> View()
        {
            // The default projection is an expression tree, so EF Core builds the SELECT from it
            // instead of loading whole entities.
            return db.Set<TEntity>().AsNoTracking().Select(Projection<TEntity, TViewModel>());
        }

        /// <summary>
        /// e => new TView { 同名屬性 = e.同名屬性 }
        /// </summary>
        protected static Expression<Func<TFrom, TTo>> Projection<TFrom, TTo>() where TTo : new()
        {
            // A TTo property is bound only if it is writable and a same-named TFrom property has
            // an assignable type. Properties with no match, or with a mismatch such as int into
            // string, are left at their defaults.
            ParameterExpression e = Expression.Parameter(typeof(TFrom), "e");
            IEnumerable<MemberBinding> bindings = typeof(TTo).GetProperties().Where(p => p.CanWrite)
                .Select(p => new { to = p, from = typeof(TFrom).GetProperty(p.Name) })
                .Where(x => x.from != null && x.to.PropertyType.IsAssignableFrom(x.from.PropertyType))
                .Select(x => (MemberBinding)Expression.Bind(x.to, Expression.Property(e, x.from)));
            return Expression.Lambda<Func<TFrom, TTo>>(Expression.MemberInit(Expression.New(typeof(TTo)), bindings), e);
        }

        /// <summary>
        /// Uses the same name-and-type rule as Projection, but applied by reflection to live
        /// objects at run time. Names in except are skipped; Update uses this to keep creator and
        /// create_time.
        /// </summary>
        private static void CopyProperties(object from, object to, params string[] except)
        {
            foreach (PropertyInfo p in to.GetType().GetProperties().Where(p => p.CanWrite && !except.Contains(p.Name)))
            {
                PropertyInfo source = from.GetType().GetProperty(p.Name);
                if (source != null && p.PropertyType.IsAssignableFrom(source.PropertyType))
                {
                    p.SetValue(to, source.GetValue(from));
                }
            }
        }

        private IReadOnlyList<Microsoft.EntityFrameworkCore.Metadata.IProperty> KeyProperties()
        {
            // Reads the key from the EF Core model, so a composite key yields several properties
            // in key order.
            return db.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey().Properties;
        }

        private object[] KeyValues(object source)
        {
            // Reads the key values from any object by property name. A view model must therefore
            // expose properties named like the entity's key; otherwise GetProperty returns null
            // and the call throws.
            return KeyProperties().Select(k => source.GetType().GetProperty(k.Name).GetValue(source)).ToArray();
        }

        private void SetError(Exception ex)
        {
            DidError = true;
            // Sets the failure flag and replaces ErrorMessage with util.GetException's result for
            // the latest exception.
            ErrorMessage = util.GetException(ex);
        }

        /// <summary>
        /// 依主鍵排序、分頁(pageSize 0 為全部)
        /// </summary>
        protected async Task<List<T>> PageAsync<T>(IQueryable<T> query, int pageSize, int pageNumber, bool order_type)
        {
            try
            {
                // The count is taken before ordering and paging, so GetTotalRows reports the full
                // number of matches that a caller needs to work out the page count.
                totalRows = query.Count();
                ParameterExpression p = Expression.Parameter(typeof(T), "p");
                bool first = true;
                // Only key properties that also exist on T by name are used. If none exist, the
                // query reaches Skip and Take unordered.
                foreach (var key in KeyProperties().Where(k => typeof(T).GetProperty(k.Name) != null))
                {
                    LambdaExpression order = Expression.Lambda(Expression.Property(p, key.Name), p);
                    // Example: a two-column key with order_type false yields OrderByDescending on
                    // the first key, then ThenByDescending on the second.
                    string method = (first ? "OrderBy" : "ThenBy") + (order_type ? "" : "Descending");
                    // Queryable's ordering methods are generic over the key type. The method is
                    // therefore found by name with two parameters, which excludes the IComparer
                    // overloads, then closed over T and the key's CLR type before it is invoked.
                    query = (IQueryable<T>)typeof(Queryable).GetMethods().Single(m => m.Name == method && m.GetParameters().Length == 2)
                        .MakeGenericMethod(typeof(T), key.ClrType).Invoke(null, new object[] { query, order });
                    first = false;
                }
                if (pageSize > 0)
                {
                    // Page numbers below 1 count as 1. Example: pageSize 20 and pageNumber 3 skip
                    // 40 rows and take 20. A pageSize of 0 or less returns every row.
                    query = query.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize);
                }
                return query.ToList();
            }
            catch (Exception ex)
            {
                // On failure the caller gets an empty list and must check DidError. totalRows
                // keeps the count if the count succeeded before the error.
                SetError(ex);
                return new List<T>();
            }
        }

        /// <summary>
        /// 代碼表(tb_code)中一類代碼，依代碼排序
        /// </summary>
        protected Task<List<codeViewModel>> CodesAsync(string code_type)
        {
            // No paging is applied here, so totalRows equals the number of codes returned. The
            // query runs synchronously, and Task.FromResult only wraps the list.
            List<codeViewModel> codes = db.tb_code.AsNoTracking().Where(c => c.code_type == code_type).OrderBy(c => c.code_no)
                .Select(Projection<tb_code, codeViewModel>()).ToList();
            totalRows = codes.Count;
            return Task.FromResult(codes);
        }

        public Task<List<TViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<TViewModel, bool>> filter, bool order_type = true)
        {
            // The caller's filter applies to View's output, so it may reference joined display
            // columns added by an override.
            return PageAsync(View().Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        public TViewModel SingleOrDefault(Expression<Func<TViewModel, bool>> filter)
        {
            try
            {
                // SingleOrDefault throws when more than one row matches; that is caught and
                // reported as an error with a null result. A null result therefore does not by
                // itself mean "not found".
                TViewModel model = View().Where(filter.Expand()).SingleOrDefault();
                totalRows = model == null ? 0 : 1;
                return model;
            }
            catch (Exception ex)
            {
                SetError(ex);
                return null;
            }
        }

        public Task<TViewModel> SingleOrDefaultAsync(Expression<Func<TViewModel, bool>> filter)
        {
            // Runs synchronously and wraps the result in a completed task.
            return Task.FromResult(SingleOrDefault(filter));
        }

        public TViewModel Insert(TViewModel model)
        {
            // Builds a new entity from the model, overwrites creator and create_time when the
            // entity has them, and queues it as Added. The returned model is the caller's own
            // object, updated only after SaveAsync.
            TEntity entity = new TEntity();
            CopyProperties(model, entity);
            PropertyInfo creator = typeof(TEntity).GetProperty("creator");
            PropertyInfo create_time = typeof(TEntity).GetProperty("create_time");
            creator?.SetValue(entity, loginUserName);
            // DateTime.Now is the server's local time.
            create_time?.SetValue(entity, DateTime.Now);
            db.Set<TEntity>().Add(entity);
            // Kept so SaveAsync can copy the values set during the save back into this model.
            added.Add(new KeyValuePair<TEntity, TViewModel>(entity, model));
            return model;
        }

        public Task<TViewModel> InsertAsync(TViewModel model)
        {
            return Task.FromResult(Insert(model));
        }

        public TViewModel Update(TViewModel model)
        {
            // Find looks the entity up by the model's key values, first among tracked entities and
            // then in the database. It returns a tracked instance, so the property changes made in
            // Updated are written by SaveAsync.
            return Updated(db.Set<TEntity>().Find(KeyValues(model)), model);
        }

        public Task<TViewModel> UpdateAsync(TViewModel model)
        {
            return Task.FromResult(Update(model));
        }

        private TViewModel Updated(TEntity entity, TViewModel model)
        {
            if (entity == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return model;
            }
            // creator and create_time are excluded, so the original author and time survive an
            // update. Every other matching property, including null values, overwrites the stored
            // value.
            CopyProperties(model, entity, "creator", "create_time");
            return model;
        }

        public async Task DeleteAsync(TViewModel model)
        {
            // Uses the same key lookup as Update. The entity is only marked Deleted until
            // SaveAsync runs.
            TEntity entity = db.Set<TEntity>().Find(KeyValues(model));
            if (entity == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return;
            }
            db.Set<TEntity>().Remove(entity);
        }

        /// <summary>
        /// 存檔，成功設定 Message，失敗設定 DidError、ErrorMessage
        /// </summary>
        public async Task SaveAsync(string message)
        {
            // An earlier error from Update, DeleteAsync, a query or a key lookup blocks the save
            // entirely, and pending changes stay on the context.
            if (DidError)
            {
                Message = string.Format("{0}失敗", message);
                return;
            }
            try
            {
                // SaveChanges(false) writes the data but keeps entity states and original values.
                // AuditLogs can then still see which rows were added, modified or deleted, and
                // their old values; AcceptAllChanges afterwards resets the tracker.
                db.SaveChanges(false);
                List<tb_audit_logger> logs = AuditLogs();
                db.ChangeTracker.AcceptAllChanges();
                // After the first save, values set by the save are on the entities. Copying them
                // back gives the caller's models, for example, the stored keys of new rows.
                added.ForEach(a => CopyProperties(a.Key, a.Value));
                added.Clear();
                // Audit rows are saved by a second SaveChanges, after the data changes have been
                // accepted.
                db.Set<tb_audit_logger>().AddRange(logs);
                db.SaveChanges();
                Message = string.Format("{0}成功", message);
            }
            catch (Exception ex)
            {
                SetError(ex);
                Message = string.Format("{0}失敗", message);
            }
        }

        /// <summary>
        /// 稽核資料表(tb_audit_table_settings)之稽核欄位(tb_audit_column_settings)新增、異動、刪除之紀錄，每欄一筆
        /// </summary>
        private List<tb_audit_logger> AuditLogs()
        {
            // Only columns whose table is also listed in tb_audit_table_settings are audited. A
            // column setting without its table setting has no effect.
            List<tb_audit_column_settings> columns = db.Set<tb_audit_column_settings>().AsNoTracking()
                .Where(c => db.tb_audit_table_settings.Any(t => t.schemaname == c.schemaname && t.tablename == c.tablename)).ToList();
            // Maps tracker states to the one-letter action suffix of audit_action_key. Unchanged
            // and Detached entries are skipped.
            var actions = new Dictionary<EntityState, string> { { EntityState.Added, "I" }, { EntityState.Modified, "U" }, { EntityState.Deleted, "D" } };
            List<tb_audit_logger> logs = new List<tb_audit_logger>();
            foreach (var entry in db.ChangeTracker.Entries().Where(e => actions.ContainsKey(e.State)).ToList())
            {
                // Entities with no schema in the model are matched against column settings as
                // schema "public".
                string schemaname = entry.Metadata.GetSchema() ?? "public", tablename = entry.Metadata.GetTableName();
                // Composite keys are joined with commas: keys 5 and "A" give "5,A". Current values
                // are used, and the first save has already run, so keys generated for added rows
                // appear.
                string keyvalue = string.Join(",", entry.Metadata.FindPrimaryKey().Properties.Select(k => entry.Property(k.Name).CurrentValue));
                // Added and deleted rows log every audited column; modified rows log only the
                // columns EF marked as changed. Matching uses database column names, not property
                // names.
                foreach (var p in entry.Properties.Where(p => (entry.State != EntityState.Modified || p.IsModified)
                    && columns.Any(c => c.schemaname == schemaname && c.tablename == tablename && c.columnname == p.Metadata.GetColumnName())))
                {
                    // Example: a column modified from 1 to 2 gives oldvalue "1", newvalue "2" and
                    // the action suffix U. An added row has a null oldvalue, and a deleted row a
                    // null newvalue.
                    logs.Add(new tb_audit_logger
                    {
                        schemaname = schemaname, tablename = tablename, columnname = p.Metadata.GetColumnName(), keyvalue = keyvalue,
                        oldvalue = entry.State == EntityState.Added ? null : p.OriginalValue?.ToString(),
                        newvalue = entry.State == EntityState.Deleted ? null : p.CurrentValue?.ToString(),
                        audit_action_key = "audit_action|" + actions[entry.State], creator = loginUserName, create_time = DateTime.Now
                    });
                }
            }
            return logs;
        }

        private TEntity FindByKeys(object[] keys)
        {
            var keyProperties = KeyProperties();
            // Converts each incoming key, such as a string taken from a request, to the key
            // property's CLR type, unwrapping Nullable first; "42" becomes 42 for an int key. Keys
            // match by position, so they must be passed in primary-key order.
            object[] values = keys.Select((k, i) => k == null ? null : Convert.ChangeType(k, Nullable.GetUnderlyingType(keyProperties[i].ClrType) ?? keyProperties[i].ClrType, CultureInfo.InvariantCulture)).ToArray();
            // The read is untracked, so building SQL text does not attach the row to the context
            // that later saves.
            TEntity entity = db.Set<TEntity>().AsNoTracking().SingleOrDefault(BuildKeyFilter(values));
            if (entity == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
            }
            return entity;
        }

        private Expression<Func<TEntity, bool>> BuildKeyFilter(object[] values)
        {
            ParameterExpression e = Expression.Parameter(typeof(TEntity), "e");
            // Builds e => e.K1 == v1 && e.K2 == v2 … for the key columns. Each constant is typed
            // as the key's CLR type so both operands of Expression.Equal have the same type, which
            // nullable keys need.
            Expression body = KeyProperties().Select((k, i) => (Expression)Expression.Equal(Expression.Property(e, k.Name), Expression.Constant(values[i], k.ClrType)))
                .Aggregate(Expression.AndAlso);
            return Expression.Lambda<Func<TEntity, bool>>(body, e);
        }

        private static string SqlValue(object value)
        {
            // Renders a value as SQL literal text: strings get doubled single quotes, DateTime
            // keeps milliseconds and bool becomes TRUE or FALSE. Other values use the invariant
            // culture, so 1.5 is written as 1.5, never 1,5.
            switch (value)
            {
                case null: return "NULL";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case bool b: return b ? "TRUE" : "FALSE";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private string TableName()
        {
            // Returns the unqualified table name from the model; no schema is prepended.
            return db.Model.FindEntityType(typeof(TEntity)).GetTableName();
        }

        /// <summary>
        /// 重建此筆資料之 INSERT 敘述
        /// </summary>
        public async Task<string> Get_insert_sqlAsync(params object[] keys)
        {
            TEntity entity = FindByKeys(keys);
            if (entity == null)
            {
                return null;
            }
            // Lists every mapped property in model order, with column names in double quotes.
            // Example output: INSERT INTO t ("a", "b") VALUES (1, 'x');
            var columns = db.Model.FindEntityType(typeof(TEntity)).GetProperties().ToList();
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2});", TableName(),
                string.Join(", ", columns.Select(c => "\"" + c.GetColumnName() + "\"")),
                string.Join(", ", columns.Select(c => SqlValue(c.PropertyInfo.GetValue(entity)))));
        }

        /// <summary>
        /// 重建此筆資料之 UPDATE 敘述
        /// </summary>
        public async Task<string> Get_update_sqlAsync(params object[] keys)
        {
            TEntity entity = FindByKeys(keys);
            if (entity == null)
            {
                return null;
            }
            var entityType = db.Model.FindEntityType(typeof(TEntity));
            var keyProperties = KeyProperties();
            Func<Microsoft.EntityFrameworkCore.Metadata.IProperty, string> assign = c => "\"" + c.GetColumnName() + "\" = " + SqlValue(c.PropertyInfo.GetValue(entity));
            // Non-key columns form the SET list. For a table made only of key columns, the keys
            // themselves are assigned, so the statement still has a SET clause.
            var columns = entityType.GetProperties().Where(c => !keyProperties.Contains(c)).ToList();
            return string.Format("UPDATE {0} SET {1} WHERE {2};", TableName(),
                string.Join(", ", (columns.Any() ? columns : keyProperties).Select(assign)),
                string.Join(" AND ", keyProperties.Select(assign)));
        }

        /// <summary>
        /// 重建此筆資料之 INSERT 敘述(同步)
        /// </summary>
        public string get_insert_sql(params object[] keys)
        {
            // .Result blocks on the task. Get_insert_sqlAsync awaits nothing, so it has already
            // finished when it returns.
            return Get_insert_sqlAsync(keys).Result;
        }

        /// <summary>
        /// 重建此筆資料之 UPDATE 敘述(同步)
        /// </summary>
        public string get_update_sql(params object[] keys)
        {
            // Get_update_sqlAsync also awaits nothing, so .Result returns the finished value.
            return Get_update_sqlAsync(keys).Result;
        }
    }
}
