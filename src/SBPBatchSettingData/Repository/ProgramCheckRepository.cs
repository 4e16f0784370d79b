/*
 * Holds program check definitions and turns one into a SQL query text. The view labels each check
 * with its business type description. Get_program_check_sqlAsync reads the check and its ordered
 * key columns and formats a NOT EXISTS query that lists rows whose check value has no match in the
 * check table.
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
    /// 程式檢查
    /// </summary>
    public class ProgramCheckRepository : Repository<tb_program_check, program_checkViewModel>
    {
        public ProgramCheckRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        protected override IQueryable<program_checkViewModel> View()
        {
            // The left join keeps checks whose bus_type_key has no code row, with bus_type null.
            return from p in db.Set<tb_program_check>().AsNoTracking()
                   join c in db.tb_code.AsNoTracking() on p.bus_type_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new program_checkViewModel
                   {
                       program_no = p.program_no, program_func_desc = p.program_func_desc, temp_schema = p.temp_schema, temp_table = p.temp_table,
                       temp_column_check = p.temp_column_check, check_table = p.check_table, check_column = p.check_column,
                       bus_type_key = p.bus_type_key, bus_type = c.code_desc, prog_type_key = p.prog_type_key, err_key = p.err_key, err_desc = p.err_desc,
                       creator = p.creator, create_time = p.create_time
                   };
        }

        /// <summary>
        /// 程式檢查 SQL：資料表(預設為暫存表)中檢查欄位值不存在於檢查表者，列出其主鍵欄位與錯誤代碼
        /// </summary>
        public async Task<string> Get_program_check_sqlAsync(string program_no, string schemaname, string tablename)
        {
            // SingleOrDefault expects at most one check per program_no. When none is found, the
            // error state is set and null is returned without building any SQL.
            tb_program_check check = db.Set<tb_program_check>().AsNoTracking().SingleOrDefault(p => p.program_no == program_no);
            if (check == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                return null;
            }
            // An empty or null schemaname or tablename falls back to the check's temp_schema or
            // temp_table. For example, stg and orders with no arguments give stg.orders.
            string table = string.Format("{0}.{1}", string.IsNullOrEmpty(schemaname) ? check.temp_schema : schemaname, string.IsNullOrEmpty(tablename) ? check.temp_table : tablename);
            // Key columns are ordered by column_id, so the SELECT list follows that order.
            List<tb_program_check_pk> pks = db.Set<tb_program_check_pk>().AsNoTracking().Where(p => p.program_no == program_no).OrderBy(p => p.column_id).ToList();
            // Each key column is prefixed with the alias t. When no key rows exist, DefaultIfEmpty
            // makes the list t.*.
            string columns = string.Join(", ", pks.Select(p => "t." + p.temp_pk_column).DefaultIfEmpty("t.*"));
            Message = string.Format("產生{0}檢查語法成功", program_no);
            // In err_desc, single quotes are doubled so the text stays one string literal, and
            // null becomes empty. For key id, err_key E01, check table chk, column code and temp
            // column code, the text is SELECT t.id, 'E01' AS err_key, ... WHERE NOT EXISTS (SELECT
            // 1 FROM chk c WHERE c.code = t.code).
            return string.Format("SELECT {0}, '{1}' AS err_key, '{2}' AS err_desc\nFROM {3} t\nWHERE NOT EXISTS (SELECT 1 FROM {4} c WHERE c.{5} = t.{6});",
                columns, check.err_key, (check.err_desc ?? "").Replace("'", "''"), table, check.check_table, check.check_column, check.temp_column_check);
        }
    }
}
