/*
 * Manages column-group mappings in tb_column_mapping: pages the column-group view, seeds a group
 * with one mapping per table column, and renders a SELECT whose columns are aliased to their
 * mapped names. Column lists come from TableRepository.Columns, and identifiers are formatted
 * through TableRepository.Ident and Name.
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
    /// 欄位群組之對應欄位
    /// </summary>
    public class TableColumnMappingRepository : Repository<tb_column_mapping, column_mappingViewModel>
    {
        /// <summary>
        /// The user name comes from the current web request; the null-conditional chain gives null
        /// when there is no request or identity.
        /// </summary>
        public TableColumnMappingRepository(CommSBPEntities db)
            : base(db, System.Web.HttpContext.Current?.User?.Identity?.Name, "TableColumnMapping", null)
        {
        }

        public Task<List<vw_table_view_column_group_list_ext>> QueryAsync(int pageSize, int pageNumber, Expression<Func<vw_table_view_column_group_list_ext, bool>> filter, bool order_type)
        {
            // Queries the column-group view directly rather than the repository's own view model,
            // then hands paging and ordering to PageAsync.
            return PageAsync(db.Set<vw_table_view_column_group_list_ext>().AsNoTracking().Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        public void Delete(column_mappingViewModel model)
        {
            // Blocks the calling thread until DeleteAsync finishes.
            DeleteAsync(model).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 新增欄位群組：資料表每一欄位一筆，對應欄位預設為欄位名稱與中文名稱，已有者略過
        /// </summary>
        public void InsertTable(column_mappingViewModel model)
        {
            // Names already stored for this schema, table and group; a rerun adds only columns not
            // yet mapped.
            HashSet<string> existing = new HashSet<string>(db.Set<tb_column_mapping>().AsNoTracking()
                .Where(m => m.schemaname == model.schemaname && m.tablename == model.tablename && m.column_group_key == model.column_group_key).Select(m => m.columnname));
            foreach (vw_table_view_column_list_ext column in TableRepository.Columns(db, model.schemaname, model.tablename).Where(c => !existing.Contains(c.columnname)))
            {
                Insert(new column_mappingViewModel
                {
                    schemaname = model.schemaname, tablename = model.tablename, columnname = column.columnname, column_group_key = model.column_group_key,
                    mapping_column = column.columnname, mapping_column_desc = column.columncname
                });
            }
        }

        /// <summary>
        /// 欄位群組之 SELECT：欄位以對應欄位為別名
        /// </summary>
        public async Task<string> gen_select_column_group_sqlAsync(string schemaname, string tablename, string column_group_key, string table_alias)
        {
            // Sorted by column_id so the SELECT list follows table column order.
            List<vw_table_view_column_group_list_ext> columns = db.Set<vw_table_view_column_group_list_ext>().AsNoTracking()
                .Where(m => m.schemaname == schemaname && m.tablename == tablename && m.column_group_key == column_group_key).OrderBy(m => m.column_id).ToList();
            if (columns.Count == 0)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return null;
            }
            string prefix = string.IsNullOrEmpty(table_alias) ? "" : table_alias + ".";
            Message = string.Format("產生{0}.{1}語法成功", schemaname, tablename);
            // With alias a and a column x mapped to y, a list line reads a.x AS y, with names
            // after Ident. A null mapping falls back to the column name, and the alias also
            // follows the FROM table.
            return string.Format("SELECT {0}\nFROM {1}{2};",
                string.Join(",\n       ", columns.Select(c => prefix + TableRepository.Ident(c.columnname) + " AS " + TableRepository.Ident(c.mapping_column ?? c.columnname))),
                TableRepository.Name(schemaname, tablename), string.IsNullOrEmpty(table_alias) ? "" : " " + table_alias);
        }
    }
}
