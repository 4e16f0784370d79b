/*
 * Lists table-to-table settings from tb_table_set with their import mode description, and builds a
 * statement copying a source table into a target. gen_merge_sqlAsync matches columns by name,
 * combines the caller's WHERE text with an optional incremental condition, and leaves the final
 * statement to TableRepository.MergeSql. When the tables share no column it sets DidError and
 * returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表對資料表執行設定與其寫入語法
    /// </summary>
    public class Table2TableRepository : Repository<tb_table_set, table2tableViewModel>
    {
        public Table2TableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<table2tableViewModel> View()
        {
            // Left join: settings whose import_mode_key has no tb_code row still appear, with
            // import_mode null.
            return from t in db.Set<tb_table_set>().AsNoTracking()
                   join c in db.tb_code.AsNoTracking() on t.import_mode_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new table2tableViewModel
                   {
                       exec_table_seq = t.exec_table_seq, exec_group = t.exec_group, exec_seq = t.exec_seq, schemaname = t.schemaname, tablename = t.tablename,
                       src_schema = t.src_schema, src_tablename = t.src_tablename, import_mode_key = t.import_mode_key, import_mode = c.code_desc,
                       where_condition = t.where_condition, last_data_type_key = t.last_data_type_key, last_data_column_name = t.last_data_column_name,
                       creator = t.creator, create_time = t.create_time
                   };
        }

        /// <summary>
        /// 來源資料表寫入目的資料表(同名欄位)：last_data_type_key 非 ALL 且有 last_data_column_name 時僅取大於目的資料表該欄最大值之資料
        /// </summary>
        public async Task<string> gen_merge_sqlAsync(string src_schemaname, string src_tablename, string where_condition, string schemaname, string tablename,
            string import_mode_key, string last_data_type_key, string last_data_column_name, string exec_group)
        {
            // HashSet uses the default ordinal comparer, so column names must match in case to
            // count as shared.
            HashSet<string> source = new HashSet<string>(TableRepository.Columns(db, src_schemaname, src_tablename).Select(c => c.columnname));
            // Target columns decide the order and the set; columns found only in the source are
            // dropped.
            List<vw_table_view_column_list_ext> columns = TableRepository.Columns(db, schemaname, tablename).Where(c => source.Contains(c.columnname)).ToList();
            if (columns.Count == 0)
            {
                DidError = true;
                ErrorMessage = string.Format("{0}.{1}與{2}.{3}無相同欄位", src_schemaname, src_tablename, schemaname, tablename);
                return null;
            }
            string target = TableRepository.Name(schemaname, tablename);
            List<string> conditions = new List<string>();
            if (!string.IsNullOrEmpty(where_condition))
            {
                conditions.Add("(" + where_condition + ")");
            }
            // Incremental load: for column c, as formatted by Ident, the clause is c > (SELECT
            // MAX(c) FROM target) OR NOT EXISTS (SELECT 1 FROM target). NOT EXISTS lets every row
            // through when the target is empty and MAX yields NULL. Otherwise source rows with c
            // NULL never pass.
            if (TableRepository.CodeNo(last_data_type_key) != "ALL" && !string.IsNullOrEmpty(last_data_column_name))
            {
                string column = TableRepository.Ident(last_data_column_name);
                conditions.Add(string.Format("{0} > (SELECT MAX({0}) FROM {1})", column, target) + string.Format(" OR NOT EXISTS (SELECT 1 FROM {0})", target));
            }
            // Each condition is parenthesised again so the OR above stays inside its own group
            // when ANDed with the caller's condition.
            string from = TableRepository.Name(src_schemaname, src_tablename) + (conditions.Count == 0 ? "" : "\nWHERE " + string.Join(" AND ", conditions.Select(c => "(" + c + ")")));
            Message = string.Format("產生{0}.{1}語法成功", schemaname, tablename);
            return TableRepository.MergeSql(target, columns, from, import_mode_key);
        }
    }
}
