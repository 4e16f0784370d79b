/*
 * Keeps a tb_table_set row and its optional date SQL row in tb_date_sql_statement in step, keyed
 * by exec_table_seq. View left-joins the two tables into forsViewModel. Insert and update write
 * the table set through the base, and then Statement adds, changes or removes the date SQL. Delete
 * removes the table set and then any date SQL rows.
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
    /// 日期 SQL 迴圈(Fors)：資料表執行設定(tb_table_set)及其日期 SQL(tb_date_sql_statement)；新增、更新、刪除一併處理兩表
    /// </summary>
    public class ForsRepository : Repository<tb_table_set, forsViewModel>
    {
        public ForsRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<forsViewModel> View()
        {
            // This is a left join, so a table set with no date SQL still appears, with
            // date_sql_statement null. Statement finds the child with Find on exec_table_seq, so
            // one child per table set is expected.
            return from t in db.Set<tb_table_set>().AsNoTracking()
                   join d in db.Set<tb_date_sql_statement>().AsNoTracking() on t.exec_table_seq equals d.exec_table_seq into dates
                   from d in dates.DefaultIfEmpty()
                   select new forsViewModel
                   {
                       exec_table_seq = t.exec_table_seq, exec_group = t.exec_group, exec_seq = t.exec_seq, schemaname = t.schemaname, tablename = t.tablename,
                       src_schema = t.src_schema, src_tablename = t.src_tablename, sp_name = t.sp_name, sp_parameter = t.sp_parameter, sql_statement = t.sql_statement,
                       import_mode_key = t.import_mode_key, where_condition = t.where_condition, last_data_type_key = t.last_data_type_key,
                       last_data_column_name = t.last_data_column_name, memo = t.memo, creator = t.creator, create_time = t.create_time,
                       date_sql_statement = d.sql_statement
                   };
        }

        /// <summary>
        /// The new keyword hides the base InsertAsync, so this version runs only through a
        /// ForsRepository-typed reference. The table set is inserted before the date SQL is staged,
        /// and the returned task is already complete.
        /// </summary>
        public new Task<forsViewModel> InsertAsync(forsViewModel model)
        {
            Insert(model);
            Statement(model);
            return Task.FromResult(model);
        }

        public new forsViewModel Update(forsViewModel model)
        {
            base.Update(model);
            // The date SQL is touched only when the base update reports no error.
            if (!DidError)
            {
                Statement(model);
            }
            return model;
        }

        public new async Task DeleteAsync(forsViewModel model)
        {
            await base.DeleteAsync(model);
            // Any date SQL rows for the key are marked as deleted after the base delete; they
            // reach the database on the context's next save.
            db.Set<tb_date_sql_statement>().RemoveRange(db.Set<tb_date_sql_statement>().Where(s => s.exec_table_seq == model.exec_table_seq));
        }

        /// <summary>
        /// 日期 SQL：有內容者新增或更新，空白者刪除
        /// </summary>
        private void Statement(forsViewModel model)
        {
            // Null or empty text removes an existing row. Text with no row adds one, stamped with
            // loginUserName and DateTime.Now. Otherwise only sql_statement changes, so creator and
            // create_time keep their first values.
            tb_date_sql_statement date = db.Set<tb_date_sql_statement>().Find(model.exec_table_seq);
            if (string.IsNullOrEmpty(model.date_sql_statement))
            {
                if (date != null) db.Set<tb_date_sql_statement>().Remove(date);
            }
            else if (date == null)
            {
                db.Set<tb_date_sql_statement>().Add(new tb_date_sql_statement { exec_table_seq = model.exec_table_seq, sql_statement = model.date_sql_statement, creator = loginUserName, create_time = DateTime.Now });
            }
            else
            {
                date.sql_statement = model.date_sql_statement;
            }
        }
    }
}
