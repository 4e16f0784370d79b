/*
 * Keeps a tb_table_set row and its two optional loop SQL rows, in tb_for_data_sql_statement and
 * tb_for_lastdata_sql_statement, in step, all keyed by exec_table_seq. View left-joins the three
 * tables into one flat view model. Insert and update write the table set through the base, and
 * then Statements adds, changes or removes each child. Delete removes the table set and then both
 * children. The generic form serves any view model derived from forViewModel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料迴圈(For)
    /// </summary>
    public class ForRepository : ForRepository<forViewModel>
    {
        public ForRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }

    /// <summary>
    /// 資料表執行設定(tb_table_set)及其資料來源 SQL(tb_for_data_sql_statement)、最後資料 SQL(tb_for_lastdata_sql_statement)；新增、更新、刪除一併處理三表
    /// </summary>
    public class ForRepository<TViewModel> : Repository<tb_table_set, TViewModel> where TViewModel : forViewModel, new()
    {
        public ForRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<TViewModel> View()
        {
            // Both joins are left joins, so a table set without loop SQL still appears, with those
            // fields null. Statements looks children up with Find on exec_table_seq, treating it
            // as their key, so each table set yields one row.
            return from t in db.Set<tb_table_set>().AsNoTracking()
                   join d in db.Set<tb_for_data_sql_statement>().AsNoTracking() on t.exec_table_seq equals d.exec_table_seq into data
                   from d in data.DefaultIfEmpty()
                   join l in db.Set<tb_for_lastdata_sql_statement>().AsNoTracking() on t.exec_table_seq equals l.exec_table_seq into last
                   from l in last.DefaultIfEmpty()
                   select new TViewModel
                   {
                       exec_table_seq = t.exec_table_seq, exec_group = t.exec_group, exec_seq = t.exec_seq, schemaname = t.schemaname, tablename = t.tablename,
                       src_schema = t.src_schema, src_tablename = t.src_tablename, sp_name = t.sp_name, sp_parameter = t.sp_parameter, sql_statement = t.sql_statement,
                       import_mode_key = t.import_mode_key, where_condition = t.where_condition, last_data_type_key = t.last_data_type_key,
                       last_data_column_name = t.last_data_column_name, memo = t.memo, creator = t.creator, create_time = t.create_time,
                       for_data_sql_statement = d.sql_statement, for_lastdata_sql_statement = l.sql_statement
                   };
        }

        /// <summary>
        /// The new keyword hides the base InsertAsync, so a caller must hold a
        /// ForRepository&lt;TViewModel&gt; reference to reach this version. Insert runs first and
        /// Statements then stages the children; the returned task is already complete.
        /// </summary>
        public new Task<TViewModel> InsertAsync(TViewModel model)
        {
            Insert(model);
            Statements(model);
            return Task.FromResult(model);
        }

        public new TViewModel Update(TViewModel model)
        {
            base.Update(model);
            // Children are synced only when the base update reports no error, so the loop SQL
            // stays untouched after a failed update.
            if (!DidError)
            {
                Statements(model);
            }
            return model;
        }

        public new async Task DeleteAsync(TViewModel model)
        {
            await base.DeleteAsync(model);
            // RemoveRange marks every matching child as deleted in the context; the rows leave the
            // database on the context's next save.
            db.Set<tb_for_data_sql_statement>().RemoveRange(db.Set<tb_for_data_sql_statement>().Where(s => s.exec_table_seq == model.exec_table_seq));
            db.Set<tb_for_lastdata_sql_statement>().RemoveRange(db.Set<tb_for_lastdata_sql_statement>().Where(s => s.exec_table_seq == model.exec_table_seq));
        }

        /// <summary>
        /// 迴圈 SQL：有內容者新增或更新，空白者刪除
        /// </summary>
        private void Statements(TViewModel model)
        {
            // Find checks entities the context already tracks before it queries, so a row added
            // earlier in the same context is found. Both statements follow one rule. Null or empty
            // text removes an existing row. Text with no row adds one, stamped with loginUserName
            // and DateTime.Now. Otherwise only sql_statement changes, so creator and create_time
            // keep their first values.
            tb_for_data_sql_statement data = db.Set<tb_for_data_sql_statement>().Find(model.exec_table_seq);
            if (string.IsNullOrEmpty(model.for_data_sql_statement))
            {
                if (data != null) db.Set<tb_for_data_sql_statement>().Remove(data);
            }
            else if (data == null)
            {
                db.Set<tb_for_data_sql_statement>().Add(new tb_for_data_sql_statement { exec_table_seq = model.exec_table_seq, sql_statement = model.for_data_sql_statement, creator = loginUserName, create_time = DateTime.Now });
            }
            else
            {
                data.sql_statement = model.for_data_sql_statement;
            }
            tb_for_lastdata_sql_statement last = db.Set<tb_for_lastdata_sql_statement>().Find(model.exec_table_seq);
            if (string.IsNullOrEmpty(model.for_lastdata_sql_statement))
            {
                if (last != null) db.Set<tb_for_lastdata_sql_statement>().Remove(last);
            }
            else if (last == null)
            {
                db.Set<tb_for_lastdata_sql_statement>().Add(new tb_for_lastdata_sql_statement { exec_table_seq = model.exec_table_seq, sql_statement = model.for_lastdata_sql_statement, creator = loginUserName, create_time = DateTime.Now });
            }
            else
            {
                last.sql_statement = model.for_lastdata_sql_statement;
            }
        }
    }
}
