/*
 * Supports the settings for deleting historical data. It hands out the next table sequence number
 * and the next run order inside an execution group, and it builds the delete statement for one
 * table. Problems are reported through the shared DidError and ErrorMessage state, not through an
 * exception.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 刪除歷史資料設定與其取號、刪除語法
    /// </summary>
    public class DelTableRepository : Repository<tb_del_table, del_tableViewModel>
    {
        public DelTableRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下一個資料表執行序號：有區間時取區間內最大序號加一(無資料為區間起點)，無區間時取執行群組內最大序號加一
        /// </summary>
        public async Task<long> Get_max_exec_table_seq(string exec_group, int? min_exec_table_seq, int? max_exec_table_seq)
        {
            IQueryable<tb_del_table> rows = db.Set<tb_del_table>().AsNoTracking();
            // A range takes priority over exec_group, even when only one bound is given. A missing
            // lower bound becomes 1 and a missing upper bound becomes long.MaxValue. Example: min
            // 100 and max 199 with rows 100 to 150 gives 151. If no rows fall in the range, the
            // result is 100.
            if (min_exec_table_seq.HasValue || max_exec_table_seq.HasValue)
            {
                long min = min_exec_table_seq ?? 1, max = max_exec_table_seq ?? long.MaxValue;
                rows = rows.Where(r => r.exec_table_seq >= min && r.exec_table_seq <= max);
            }
            else if (!string.IsNullOrEmpty(exec_group))
            {
                rows = rows.Where(r => r.exec_group == exec_group);
            }
            long? last = rows.Max(r => (long?)r.exec_table_seq);
            long next = last.HasValue ? last.Value + 1 : (min_exec_table_seq ?? 1);
            // If the range is full, for example last 199 with max 199, next is 200. The error flag
            // is set but 200 is still returned, so callers must check DidError.
            if (max_exec_table_seq.HasValue && next > max_exec_table_seq.Value)
            {
                DidError = true;
                ErrorMessage = string.Format("序號已超過上限{0}", max_exec_table_seq);
            }
            return next;
        }

        /// <summary>
        /// 執行群組內下一個執行順序：最大順序加一，無資料為 1
        /// </summary>
        public async Task<long> Get_max_exec_seq(string exec_group)
        {
            int? last = db.Set<tb_del_table>().AsNoTracking().Where(r => r.exec_group == exec_group).Max(r => r.exec_seq);
            // A null maximum counts as 0, so the first order is 1. A largest order of 3 gives 4.
            return (last ?? 0) + 1;
        }

        /// <summary>
        /// 刪除歷史資料語法：del_method_key 為 T 時清空資料表；其餘刪除日期欄位(或 yyyyMMdd 字串日期欄位)早於保留期間者，datepart 為 day、month、year
        /// </summary>
        public async Task<string> gen_get_gen_delete_history_table_sqlAsync(string tablefullname, string date_columnname, string dateformat_columnname, string datepart, int keep_num, string del_method_key)
        {
            if (TableRepository.CodeNo(del_method_key) == "T")
            {
                return string.Format("TRUNCATE TABLE {0};", tablefullname);
            }
            string unit;
            // Anything other than the month or year spellings counts as days, including null,
            // empty or "dd". For example, keep_num 30 with "mm" gives current_date - interval '30
            // month'.
            switch ((datepart ?? "").ToLowerInvariant())
            {
                case "m": case "mm": case "month": unit = "month"; break;
                case "y": case "yy": case "yyyy": case "year": unit = "year"; break;
                default: unit = "day"; break;
            }
            string keep = string.Format("current_date - interval '{0} {1}'", keep_num, unit);
            if (!string.IsNullOrEmpty(date_columnname))
            {
                return string.Format("DELETE FROM {0} WHERE {1} < {2};", tablefullname, TableRepository.Ident(date_columnname), keep);
            }
            if (!string.IsNullOrEmpty(dateformat_columnname))
            {
                // The cutoff is turned into yyyyMMdd text so that the string column compares in
                // date order.
                return string.Format("DELETE FROM {0} WHERE {1} < to_char({2}, 'YYYYMMDD');", tablefullname, TableRepository.Ident(dateformat_columnname), keep);
            }
            DidError = true;
            ErrorMessage = "未指定日期欄位";
            return null;
        }
    }
}
